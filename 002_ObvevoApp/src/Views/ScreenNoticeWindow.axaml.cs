using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Obvevo.App.ViewModels;

namespace Obvevo.App.Views;

/// <summary>Aviso flutuante do Obvevo: borda fina, cantos arredondados, canto inferior direito do monitor.</summary>
public partial class ScreenNoticeWindow : Window
{
    private readonly DispatcherTimer? _fechar;

    private static readonly List<ScreenNoticeWindow> Abertos = new();

    /// <summary>O aviso mudou de tamanho ou se fechou — as janelas em pé se reajustam.</summary>
    internal static event Action? CantoMudou;

    /// <summary>A altura, na tela, do maior aviso aberto no canto inferior direito.</summary>
    internal static int AlturaNoCanto(double escala) =>
        Abertos.Count == 0 ? 0 : Abertos.Max(aviso => (int)Math.Ceiling(aviso.ClientSize.Height * escala));

    /// <summary>O aviso na tela (null quando a janela foi montada só com texto).</summary>
    public ScreenAviso? Aviso { get; }

    /// <summary>
    /// Sets no texts or handlers and leaves _fechar null.
    /// </summary>
    public ScreenNoticeWindow() => InitializeComponent();

    /// <summary>Aviso só com título e texto, sem botão de ação.</summary>
    public ScreenNoticeWindow(string titulo, string texto, TimeSpan duracao) : this(titulo, texto, null, null, duracao) { }

    /// <summary>Aviso que pode trazer um botão de ação; o botão executa a ação e fecha o aviso.</summary>
    public ScreenNoticeWindow(ScreenAviso aviso, Action? acao, TimeSpan duracao) : this(aviso.Titulo, aviso.Texto, aviso.Botao, acao, duracao) => Aviso = aviso;

    /// <summary>Título, corpo (oculto quando vazio), botão Fechar e, se houver texto e ação, o botão de ação; fecha sozinho ao fim da duração.</summary>
    public ScreenNoticeWindow(string titulo, string corpo, string? botaoDeAcao, Action? acao, TimeSpan duracao)
    {
        InitializeComponent();

        this.FindControl<TextBlock>("Titulo")!.Text = titulo;
        var corpoControle = this.FindControl<TextBlock>("Texto")!;
        corpoControle.Text = corpo;
        // A hidden body leaves no extra spacing gap in the StackPanel.
        corpoControle.IsVisible = corpo.Length > 0;

        var botaoFechar = this.FindControl<Button>("BotaoFechar")!;
        botaoFechar.Content = ScreenTextos.T("Fechar");
        botaoFechar.Click += (_, _) => Close();

        var botaoAcao = this.FindControl<Button>("BotaoAcao")!;
        botaoAcao.IsVisible = botaoDeAcao != null && acao != null;
        botaoAcao.Content = botaoDeAcao;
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
            // Added before the posted NoCanto runs, so AlturaNoCanto already includes this notice
            // when CantoMudou fires.
            Abertos.Add(this);
            // A janela só tem o canto ao tomar o seu tamanho — normalmente já no primeiro golpe, mas não necessariamente.
            Dispatcher.UIThread.Post(NoCanto, DispatcherPriority.Loaded);
            // The countdown starts only once the window is shown, so the duration is measured from
            // opening.
            _fechar.Start();
        };
        Closed += (_, _) =>
        {
            _fechar.Stop();
            // Remove is false when the window never opened, so only a notice that was counted in
            // the corner announces its closing.
            if (Abertos.Remove(this))
                CantoMudou?.Invoke();
        };
    }

    /// <summary>Encosta o aviso no canto inferior direito da área de trabalho do monitor principal.</summary>
    private void NoCanto()
    {
        var monitor = Screens.Primary;
        if (monitor == null)
            return;

        var area = monitor.WorkingArea;
        var escala = monitor.Scaling; // o tamanho vem em pixels lógicos, a posição vai em físicos
        // For example, a width of 360 at scaling 1.25 gives 450 physical pixels.
        var largura = (int)Math.Ceiling(ClientSize.Width * escala);
        var altura = (int)Math.Ceiling(ClientSize.Height * escala);
        // 12 logical pixels; at scaling 1.5 this is 18 physical pixels.
        var margem = (int)(12 * escala);

        Position = new PixelPoint(area.Right - largura - margem, area.Bottom - altura - margem);

        // SizeChanged can fire before Opened; until the window is in Abertos, other windows are
        // not told.
        if (Abertos.Contains(this))
            CantoMudou?.Invoke();
    }
}
