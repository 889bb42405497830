using System;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.Threading;
using Obvevo.App.ViewModels;
using Avalonia.VisualTree;

namespace Obvevo.App.Views
{
    public partial class OrganizarAparelhosWindow : Window
    {
        internal const double FolgaNaTela = 16;

        // Altura estimada da moldura nativa (barra de título), usada enquanto
        // o `FrameSize` ainda não está disponível.
        internal const double MolduraEstimada = 32;

        public OrganizarAparelhosWindow()
        {
            InitializeComponent();

            // A janela nasce maior do que muitas áreas de trabalho: já no
            // construtor a altura é limitada ao que cabe na tela principal.
            if (Screens.Primary is { } tela)
            {
                Height = AlturaQueCabe(Height, MinHeight, Util(tela), MolduraEstimada);
            }

            BotaoPronto.Click += (_, _) => Close();
        }

        /// <summary>
        /// Quanto de altura pedir: o que coube, no máximo. O `MinHeight` garante
        /// o aperto mínimo onde a área útil é menor do que a janela.
        /// </summary>
        internal static double AlturaQueCabe(
            double pedida,
            double minimo,
            double utilDip,
            double moldura
        )
        {
            // Sem área útil conhecida, ou com um pedido inválido (infinito ou
            // `NaN`), o pedido vence.
            if (!double.IsFinite(pedida) || !(utilDip > 0))
            {
                return pedida;
            }

            // For example, a 1040 DIP work area with a 32 frame gives 1040 − 32 − 32 = 976, so 880
            // is kept. With 720 DIP it gives 656. The result never goes below `minimo`, even when
            // that overflows the screen.
            double cabe = utilDip - moldura - MolduraEstimada;
            return Math.Max(minimo, Math.Min(pedida, cabe));
        }

        protected override void OnOpened(EventArgs evento)
        {
            base.OnOpened(evento);

            CaberNaTela();
        }

        private void CaberNaTela()
        {
            Avalonia.Platform.Screen? tela = Screens.ScreenFromWindow(this) ?? Screens.Primary;
            if (tela is null)
            {
                // Sem tela, a janela fica onde o sistema a pôs.
                return;
            }

            // A zero or negative scale would make the sizes meaningless or divide by zero, so it
            // falls back to 1.
            double escala = tela.Scaling > 0 ? tela.Scaling : 1;
            // `FrameSize` includes the native frame, so its excess over the client height is the
            // title bar.
            double moldura =
                FrameSize is { } incluiMoldura
                    ? Math.Max(0, incluiMoldura.Height - ClientSize.Height)
                    : MolduraEstimada;
            double cabe = AlturaQueCabe(Height, MinHeight, Util(tela), moldura);
            // The height is only ever reduced here, never grown.
            if (cabe < Height)
            {
                Height = cabe;
            }

            // Se a janela já cabe inteira na vertical da área de trabalho,
            // fica onde está; senão, é recentralizada na vertical.
            PixelRect trabalho = tela.WorkingArea;
            int limiteCima =
                trabalho.Y;
            int limiteBaixo =
                trabalho.Bottom;
            // The check runs in device pixels: DIP height plus frame, times the scale, rounded up.
            // For example, 880 + 32 at scale 1.5 gives 1368 px.
            if (Position.Y >= limiteCima && Position.Y + (int)Math.Ceiling((Height + moldura) * escala) <= limiteBaixo)
            {
                return;
            }

            int xDevice = Position.X;
            int esquerda = trabalho.X;
            int direita =
                trabalho.Right;
            int larguraDevice = (int)Math.Ceiling(
                (FrameSize is { } quadro ? quadro.Width : Width) * escala
            );
            // The upper bound never drops below the left edge, because `Math.Clamp` throws when
            // min exceeds max. So a window wider than the work area is pinned to the left edge.
            int x = Math.Clamp(
                xDevice,
                esquerda,
                Math.Max(esquerda, direita - larguraDevice)
            );
            int alturaDevice = (int)Math.Ceiling((Height + moldura) * escala);
            // A window taller than the work area gets a negative half-gap, so `Math.Max` pins its
            // top to the work area's top.
            int y = trabalho.Y + Math.Max(0, (trabalho.Height - alturaDevice) / 2);
            Position = new PixelPoint(x, y);
        }

        private static double Util(Avalonia.Platform.Screen tela)
        {
            double escala = tela.Scaling > 0 ? tela.Scaling : 1;
            // `WorkingArea` is in device pixels and is turned into DIP here. For example, 1040 px
            // at scale 1.25 gives 832.
            return tela.WorkingArea.Height / escala;
        }

        private void AoAbrirAsOpcoes(object? sender, EventArgs evento)
        {
            // This acts only when the selected option is disabled. In that case focus goes to the
            // first enabled realized option instead.
            if (
                sender is not ComboBox { SelectedIndex: >= 0 } combinado
                || combinado.ContainerFromIndex(combinado.SelectedIndex) is { IsEffectivelyEnabled: true }
            )
            {
                return;
            }

            Control? primeiraOpcaoValida = combinado
                .GetRealizedContainers()
                .FirstOrDefault(item =>
                    item.Focusable
                    && item.IsEffectivelyEnabled
                    && item.IsVisible
                );
            primeiraOpcaoValida?.Focus(NavigationMethod.Directional);
        }

        protected override void OnKeyDown(KeyEventArgs evento)
        {
            base.OnKeyDown(evento);

            // An Esc already handled by a child control is left alone.
            if (evento.Key != Avalonia.Input.Key.Escape || evento.Handled)
            {
                return;
            }

            // Esc fecha primeiro o seletor de cor que estiver aberto.
            if (_corAberta is { IsOpen: true })
            {
                _corAberta.Hide();
                evento.Handled = true;
                return;
            }

            // Depois cancela um arrasto em curso.
            if (DataContext is OrganizarAparelhos organizar && organizar.Arrastado is not null)
            {
                organizar.CancelarArrasto();
                evento.Handled = true;
                return;
            }

            Close();
            evento.Handled = true;
        }

        // O seletor de cor aberto no momento, para que o Esc o feche antes
        // de fechar a janela.
        private Flyout? _corAberta;

        private void AoAbrirACor(object? sender, EventArgs evento)
        {
            if (sender is not Flyout seletor)
            {
                return;
            }
            _corAberta = seletor;

            // Com o conteúdo já montado, leva o foco à amostra marcada ou,
            // sem nenhuma marcada, à primeira.
            Dispatcher.UIThread.Post(
                () =>
                {
                    // The picker may have closed before this callback runs.
                    if (!seletor.IsOpen || seletor.Content is not Control conteudo)
                        return;
                    var bolinhas = conteudo.GetVisualDescendants().OfType<RadioButton>().ToList();

                    var escolhida =
                        bolinhas.FirstOrDefault(bola => bola.IsChecked == true) ?? bolinhas.FirstOrDefault();
                    escolhida?.Focus(NavigationMethod.Directional);
                },
                DispatcherPriority.Loaded
            );
        }

        private void AoFecharACor(object? sender, EventArgs evento)
        {
            // Só solta a referência se for o seletor guardado.
            if (ReferenceEquals(sender, _corAberta))
            {
                _corAberta = null;
            }
        }

        private void AoEscolherACor(object? sender, RoutedEventArgs evento)
        {
            if (sender is not RadioButton bolinha || bolinha.DataContext is not AmostraDaCor amostra)
            {
                return;
            }

            amostra.Escolher();

            // Escolher a cor fecha o seletor.
            _corAberta?.Hide();
        }
    }
}
