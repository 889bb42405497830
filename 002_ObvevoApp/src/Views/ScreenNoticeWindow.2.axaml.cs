using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Obvevo.App.ViewModels;

namespace Obvevo.App.Views;

// Banner no canto inferior direito: intrusivo (não rouba foco, sempre visível) porém
// nunca trava o app — fecha sozinho após a duração pedida ou na hora no "Fechar".
public partial class ScreenNoticeWindow : Window
{
    private readonly DispatcherTimer _fechar;

    public ScreenNoticeWindow()
    {
        InitializeComponent();
    }

    public ScreenNoticeWindow(ScreenAviso aviso, Action? acao, TimeSpan duracao)
    {
        InitializeComponent();
        Aviso = aviso;

        FindControl<TextBlock>("Titulo")!.Text = aviso.Titulo;
        var texto = FindControl<TextBlock>("Texto")!;
        texto.Text = aviso.Texto;
        // Hiding empty text keeps the StackPanel spacing from leaving a gap.
        texto.IsVisible = aviso.Texto.Length > 0;

        var fechar = FindControl<Button>("BotaoFechar")!;
        fechar.Content = ScreenTextos.T("Fechar");
        fechar.Click += (_, _) => Close();

        var botaoAcao = FindControl<Button>("BotaoAcao")!;
        // The action button appears only when there is both a label and an action to run.
        botaoAcao.IsVisible = aviso.Botao != null && acao != null;
        botaoAcao.Content = aviso.Botao;
        botaoAcao.Click += (_, _) =>
        {
            acao?.Invoke();
            Close();
        };

        _fechar = new DispatcherTimer { Interval = duracao };
        _fechar.Tick += (_, _) => Close();

        SizeChanged += (_, _) => NoCanto();
        Opened += (_, _) =>
        {
            // De novo no Loaded, já com o tamanho final renderizado (depende do wrap
            // de linhas).
            Dispatcher.UIThread.Post(NoCanto, DispatcherPriority.Loaded);
            // The timer starts only once the window opens, so the duration counts from when the
            // banner is shown.
            _fechar.Start();
        };
        // Stopping the timer keeps a later Tick from calling Close on a window that is already
        // closed.
        Closed += (_, _) => _fechar.Stop();
    }

    public ScreenAviso? Aviso { get; }

    private void NoCanto()
    {
        var tela = Screens.Primary;
        // Without a primary screen, the window keeps its current position.
        if (tela == null) return;
        var area = tela.WorkingArea;
        var scale = tela.Scaling;
        // ClientSize is in device-independent units while Position is in physical pixels, so both
        // are scaled. For example, a width of 360 at scale 1.5 gives 540 px and a margin of 18 px.
        var largura = (int)Math.Ceiling(ClientSize.Width * scale);
        var altura = (int)Math.Ceiling(ClientSize.Height * scale);
        var margem = (int)(12 * scale);
        Position = new PixelPoint(area.Right - largura - margem, area.Bottom - altura - margem);
    }
}
