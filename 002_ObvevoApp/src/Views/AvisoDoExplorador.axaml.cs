using Obvevo.App.Arrasto;
using Obvevo.App.ViewModels;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace Obvevo.App.Views;

/// <summary>
/// O pequeno aviso que aparece e some sem pedir nada, porque o arquivo já caiu numa
/// pasta. Ele clareia perto do lugar onde o arquivo pousou e se desmancha depois de
/// alguns segundos.
///
/// É uma janela à parte, sem borda e por cima das outras, que não toma o foco.
///
/// Clicar no botão do aviso abre o Explorador com os arquivos já marcados, e só então o aviso some.
/// </summary>
public sealed class AvisoDoExplorador : Window
{
    private static readonly TimeSpan Duracao = TimeSpan.FromSeconds(5);

    private readonly Border _caixa;
    private readonly TelaDoArrasto _tela;
    private readonly Point _centroDaFoto;
    private readonly Size _foto;
    /// <summary>
    /// Makes Fechar run once. The click and the 5-second timer can both call it, and without this
    /// the fade and the Close would be scheduled twice.
    /// </summary>
    private bool _fechando;

    /// <summary>
    /// Avisa com true quando o aviso aparece na tela e com false quando a janela fecha.
    /// </summary>
    internal static event System.Action<bool>? NoCanto;

    /// <summary>
    /// Closed reports false only if Opened already reported true, so NoCanto listeners always get
    /// true and false in pairs.
    /// </summary>
    private bool _noCanto;

    public AvisoDoExplorador(IReadOnlyList<string> caminhos, TelaDoArrasto tela,
                             Point centroDaFoto, Size foto)
    {
        _tela = tela;
        _centroDaFoto = centroDaFoto;
        _foto = foto;

        Title = "Obvevo";
        WindowDecorations = WindowDecorations.None;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        CanResize = false;
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Background = Brushes.Transparent;
        TransparencyLevelHint = [WindowTransparencyLevel.Transparent];

        if (OperatingSystem.IsWindows())
            Win32Properties.AddWindowStylesCallback(this,
                    (estilo, estendido) => Win32DoArrasto.QueNaoAtiva(estilo, estendido));

        Win32Properties.SetWindowCornerPreference(this, Win32Properties.WindowCornerPreference.DoNotRound);

        var abrir = new Button
        {
            Content = ArrastoTextos.T("Mostrar no Explorador"),
            Height = 28,
            Padding = new Thickness(14, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        abrir.Classes.Add("primary");
        abrir.Click += (_, _) =>
        {
            Explorador.Revelar(caminhos);
            Fechar();
        };

        _caixa = new Border
        {
            Background = Nocturne.Surfaces.RaisedBrush,
            BorderBrush = Nocturne.Neutral.S800Brush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(11.2, 5.6),
            Opacity = 0,
            Transitions = [new DoubleTransition
            {
                Property = Visual.OpacityProperty,
                Duration = TimeSpan.FromMilliseconds(250)
            }],
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8.4,
                Children =
                {
                    new TextBlock
                    {
                        Text = ArrastoTextos.TituloDoPouso(caminhos),
                        FontSize = 11.5,
                        Foreground = Nocturne.Text.SecondaryBrush,
                        VerticalAlignment = VerticalAlignment.Center,
                        MaxWidth = 240,
                        TextTrimming = TextTrimming.CharacterEllipsis
                    },
                    abrir
                }
            }
        };

        Content = _caixa;

        // With SizeToContent, ClientSize changes as the content is measured, and the position
        // depends on ClientSize, so it is recomputed on every change.
        SizeChanged += (_, _) => Posicionar();
        Opened += (_, _) =>
        {
            // Posted at Loaded priority so it runs after layout, when ClientSize already has the
            // measured size.
            Dispatcher.UIThread.Post(Posicionar, DispatcherPriority.Loaded);

            if (OperatingSystem.IsWindows())
                Win32DoArrasto.NaFrente(this);

            // Goes from 0 to 1 through the 250 ms transition set on the box.
            _caixa.Opacity = 1;
            // If the button already closed the notice, _fechando turns this call into nothing.
            DispatcherTimer.RunOnce(Fechar, Duracao);
            _noCanto = true;
            NoCanto?.Invoke(true);
        };
        Closed += (_, _) =>
        {
            if (!_noCanto) return;
            _noCanto = false;
            NoCanto?.Invoke(false);
        };
    }

    public void Fechar()
    {
        if (_fechando) return;
        _fechando = true;

        // Swaps in a 300 ms transition for the fade-out, replacing the 250 ms fade-in.
        _caixa.Transitions =
        [
            new DoubleTransition
            {
                Property = Visual.OpacityProperty,
                Duration = TimeSpan.FromMilliseconds(300)
            }
        ];
        _caixa.Opacity = 0;

        // Closes at 350 ms, after the 300 ms fade has ended, so the window does not vanish
        // mid-fade.
        DispatcherTimer.RunOnce(Close, TimeSpan.FromMilliseconds(350));
    }

    private void Posicionar()
    {
        // The spot is computed in Avalonia points from ClientSize and only then converted to
        // pixels.
        var ponto = _tela.LugarDoAvisoDoPouso(_centroDaFoto, _foto, ClientSize);
        Position = _tela.ParaPixels(ponto);
    }
}
