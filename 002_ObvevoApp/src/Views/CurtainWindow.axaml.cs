using System.ComponentModel;
using Obvevo.App.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace Obvevo.App.Views;

/// <summary>
/// A cortina: o painel que abre no canto inferior direito da área útil do monitor onde a janela está,
/// pertinho da bandejinha. Some ao perder o foco ou ao apertar Esc.
///
/// Aqui também mora a ligação com os itens que têm lista (ItemDaCortina): sempre que um deles
/// passa a "ver tudo", o rolo traz esse item para o quadro.
/// </summary>
public partial class CurtainWindow : Window
{
    private const int Margem = 12;
    private const double Teto = 700;
    private const double EmVoltaDoMiolo = 34;
    private MainViewModel? _modelo; // quem estamos escutando; a religação troca.

    public CurtainWindow()
    {
        InitializeComponent();

        Deactivated += (_, _) => Esconder();
        KeyDown += (_, evento) =>
        {
            if (evento.Key != Key.Escape) return;
            evento.Handled = true;
            Esconder();
        };
        SizeChanged += (_, _) =>
        {
            // Re-anchoring on every resize keeps the bottom-right corner pinned as the content
            // grows or shrinks.
            if (IsVisible) Ancorar();
        };
        // A cortina abre passando o MainViewModel; religar a cada vez que a janela recebe um outro.
        DataContextChanged += (_, _) => Ligar(DataContext as MainViewModel);
    }

    /// <summary>Escuta o modelo: o pedido de fechar e cada item que compacta ou expande.
    /// Se o modelo que entra é o mesmo de antes, nada muda.</summary>
    private void Ligar(MainViewModel? modelo)
    {
        // Skipping the same model avoids subscribing its handlers twice.
        if (ReferenceEquals(modelo, _modelo)) return;

        // The old model is unhooked first so its events stop reaching this window.
        if (_modelo is not null)
        {
            _modelo.FecharCortinaPedido -= Esconder;
            foreach (var item in ItensComLista(_modelo)) item.PropertyChanged -= AoMudarItem;
        }

        _modelo = modelo;
        if (modelo is null) return;

        modelo.FecharCortinaPedido += Esconder;
        foreach (var item in ItensComLista(modelo)) item.PropertyChanged += AoMudarItem;
    }

    /// <summary>Os quatro itens da cortina que têm lista.</summary>
    private static ItemDaCortina[] ItensComLista(MainViewModel modelo) =>
    [
        modelo.ItemDoClipboard, modelo.ItemDoEspelho, modelo.ItemDaCamera, modelo.ItemDoMonitor
    ];

    /// <summary>Quando um item vira "ver tudo", os olhos vão pra ele depois do passe de layout
    /// (<c>ControlExtensions.BringIntoView</c> no controle que o mostra).</summary>
    private void AoMudarItem(object? sender, PropertyChangedEventArgs evento)
    {
        if (evento.PropertyName != nameof(ItemDaCortina.Expandido)
            || sender is not ItemDaCortina item || !item.Expandido) return;
        // Loaded priority lets the expanded list be laid out before it is scrolled to.
        Dispatcher.UIThread.Post(() =>
        {
            // O ContentControl que mostra o item é onde ele está na árvore.
            var dono = this.GetVisualDescendants().OfType<ContentControl>().FirstOrDefault(c => c.Content == item);
            dono?.BringIntoView();
        }, DispatcherPriority.Loaded);
    }

    /// <summary>Tira o foco dos controles internos e some.</summary>
    private void Esconder()
    {
        // Focus goes to the panel while the window is still shown, so no inner control keeps it
        // after hiding.
        Miolo.Focus(); // antes do Hide, enquanto a janela ainda está visível.
        Hide();
    }

    /// <summary>Abre de novo perto da bandejinha e o Activate traz o foco para a cortina.</summary>
    public void MostrarPertoDaBandeja()
    {
        _modelo?.AoAbrirCortina();
        AjustarTeto();
        Rolagem.Offset = default; // tudo visível logo de cara.
        Show();
        // Espera o passe de layout antes de ancorar: o monitor e o tamanho já são os de agora.
        Dispatcher.UIThread.Post(() =>
        {
            Ancorar();
            Activate();
            // Reset again after layout, since the new content may have moved the scroll.
            Rolagem.Offset = default;
        }, DispatcherPriority.Loaded);
    }

    /// <summary>O teto da cortina acompanha a altura útil do monitor de agora, limitado a <see cref="Teto"/>.</summary>
    private void AjustarTeto()
    {
        var tela = Screens.ScreenFromWindow(this) ?? Screens.Primary ?? Screens.All.FirstOrDefault();
        // WorkingArea is in physical pixels, so dividing by Scaling gives device-independent units
        // before the margins are taken off. For example, 1080 px at scale 1.5 gives 720 − 24 =
        // 696, under the 700 cap. At scale 1 with 1040 px, 1016 is capped to 700.
        var alturaUtil = tela is null ? Teto : tela.WorkingArea.Height / tela.Scaling - 2 * Margem;
        // Never below MinHeight, even on a very short working area.
        var teto = Math.Max(MinHeight, Math.Min(Teto, alturaUtil));
        MaxHeight = teto;
        // O Miolo (o painel) desconta o que fica em volta dele.
        Miolo.MaxHeight = teto - EmVoltaDoMiolo;
    }

    private void Ancorar()
    {
        var tela = Screens.ScreenFromWindow(this) ?? Screens.Primary ?? Screens.All.FirstOrDefault();
        // With no screen known, the window keeps its current position.
        if (tela is null) return;
        var area = tela.WorkingArea;
        double escala = tela.Scaling;
        // Bounds are in device-independent units but Position is in pixels, so everything is
        // scaled first. A 360-wide window at 1.5 is 540 px with an 18 px margin, so on a 1920 px
        // area starting at 0 the left edge lands at 1362.
        int larguraPx = (int)(Bounds.Width * escala);
        int alturaPx = (int)(Bounds.Height * escala);
        int margemPx = (int)(Margem * escala);
        Position = new PixelPoint(
            area.X + area.Width - larguraPx - margemPx,
            area.Y + area.Height - alturaPx - margemPx);
    }

    // ----- Recentes: menu de contexto de cada transferência ---

    /// <summary>Escreve Abrir / Mostrar na pasta / Copiar caminho antes do menu do transferido
    /// aparecer; cancela o menu quando o item não pode ser aberto.</summary>
    private void AoAbrirMenuDoRecente(object? sender, CancelEventArgs evento)
    {
        if (sender is not ContextMenu menu || menu.DataContext is not TransferItem { CanOpen: true } item
            || _modelo is null)
        {
            evento.Cancel = true;
            return;
        }

        var itens = menu.Items.OfType<MenuItem>().ToList();
        // With fewer than three entries the headers stay as they are and the menu still opens.
        if (itens.Count < 3) return;
        itens[0].Header = _modelo.C.Abrir;
        itens[1].Header = _modelo.C.MostrarNoExplorador;
        itens[2].Header = _modelo.C.CopiarCaminho;
    }

    private static TransferItem? DaLinha(object? sender) =>
        ((sender as MenuItem)?.DataContext as TransferItem);

    private void AoAbrirRecente(object? sender, RoutedEventArgs evento) =>
        _modelo?.AbrirRecenteCommand.Execute(DaLinha(sender));

    private void AoMostrarRecente(object? sender, RoutedEventArgs evento) =>
        _modelo?.MostrarRecenteCommand.Execute(DaLinha(sender));

    private void AoCopiarCaminho(object? sender, RoutedEventArgs evento) =>
        _modelo?.CopiarCaminhoCommand.Execute(DaLinha(sender));
}
