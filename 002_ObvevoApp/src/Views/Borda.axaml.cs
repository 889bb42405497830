using Obvevo.App.Arrasto;
using Obvevo.Core;
using Obvevo.Core.Protocol;
using Obvevo.Core.Screen.Api;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using PixelRect = Obvevo.Core.Screen.Api.PixelRect;

namespace Obvevo.App.Views;

/// <summary>
/// Uma faixa transparente ao longo de um dos lados da tela, por onde o arquivo
/// arrastado sai para o outro aparelho. Ela aceita o arrasto, acompanha o cursor ao
/// longo do lado e entrega os arquivos soltos à `SaidaPelaBorda`.
/// </summary>
public sealed class Borda : Window
{
    /// <summary>
    /// Alpha 1 of 255 instead of 0: the strip is still painted, though not visibly.
    /// </summary>
    private static readonly IBrush Fundo = new SolidColorBrush(Color.FromArgb(1, 255, 255, 255));

    private readonly SaidaPelaBorda _saida;
    private TelaDoArrasto? _tela;
    /// <summary>
    /// True only after SaidaPelaBorda accepted the entry. Saiu is called only while it is true, so
    /// every Saiu pairs with an accepted Encostou.
    /// </summary>
    private bool _aceito;
    private bool _larguraConferida;

    // A faixa começa deixando os cliques passarem para o que está atrás dela.
    private bool _passaClique = true;

    public Borda(DragSide lado, SaidaPelaBorda saida)
    {
        Lado = lado;
        _saida = saida;

        Title = "Obvevo";
        WindowDecorations = WindowDecorations.None;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        CanResize = false;
        Focusable = false;
        WindowStartupLocation = WindowStartupLocation.Manual;
        // O tamanho vem do Encaixar, em pontos do Avalonia a partir dos pixels do quadro.
        SizeToContent = SizeToContent.Manual;

        Background = Fundo;
        TransparencyLevelHint = [WindowTransparencyLevel.Transparent];
        DragDrop.SetAllowDrop(this, true);

        if (OperatingSystem.IsWindows())
        {
            Win32Properties.AddWindowStylesCallback(this,
                    (estilo, estendido) => Win32DoArrasto.DaFaixa(estilo, estendido, _passaClique));
            Win32Properties.AddWndProcHookCallback(this, Win32DoArrasto.DaFaixaNoWndProc);
        }

        Win32Properties.SetWindowCornerPreference(this, Win32Properties.WindowCornerPreference.DoNotRound);

        Opened += (_, _) =>
        {
            if (OperatingSystem.IsWindows())
            {
                Win32DoArrasto.Compor(this);
                Win32DoArrasto.NaFrente(this);
            }

            Encaixar();

            // Dito depois de a janela aparecer, para o número de pixels já ser o da
            // tela de fato.
            DispatcherTimer.RunOnce(ConferirLargura, TimeSpan.FromSeconds(1));
        };
        // Width and Height are in points, so a new scale changes them even when the pixel
        // rectangle is the same.
        ScalingChanged += (_, _) => Encaixar();

        AddHandler(DragDrop.DragEnterEvent, AoEntrar, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DragOverEvent, AoAndar, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DragLeaveEvent, AoSair, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DropEvent, AoSoltar, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    public DragSide Lado { get; }

    /// <summary>Onde a faixa fica, em pixels.</summary>
    public PixelRect Quadro { get; private set; }

    /// <summary>Por qual tela a faixa está. Null antes de ela ser posicionada.</summary>
    public TelaDoArrasto? Tela => _tela;

    /// <summary>
    /// Se o arraste já passou por cima desta faixa e ainda não soltou nem saiu.
    /// Com ele, a faixa não repassa cliques (`BordasDoArrasto`).
    /// </summary>
    public bool ArrastoPorCima { get; private set; }

    public void Posicionar(PixelRect quadro, TelaDoArrasto tela)
    {
        Quadro = quadro;
        _tela = tela;
        Encaixar();
    }

    /// <summary>
    /// Manda os cliques para quem está atrás da faixa, ou devolve a ela. O
    /// `OlharOCursor` do `BordasDoArrasto` decide isso a cada tick: a faixa segura os
    /// cliques enquanto há arrasto perto dela, o resto ela repassa.
    /// </summary>
    public void DeixarPassar(bool passa)
    {
        // The 33 ms watcher calls this every tick, and this return skips the Win32 calls when
        // nothing changed.
        if (passa == _passaClique) return;
        _passaClique = passa;

        if (!OperatingSystem.IsWindows()) return;
        Win32DoArrasto.PassaClique(this, passa);
        // When the strip takes clicks back, it is raised again so it stays above other windows.
        if (!passa) Win32DoArrasto.NaFrente(this);
    }

    /// <summary>O cursor saiu pelo lado de fora da faixa sem soltar.</summary>
    public void Esquecer()
    {
        ArrastoPorCima = false;
        if (!_aceito) return;

        _aceito = false;
        _saida.Saiu();
    }

    private void Encaixar()
    {
        if (_tela is not { } tela) return;

        // Before the window is visible, RenderScaling may not belong to the target screen, so the
        // screen's scale is used. Example: a 8x1080 px strip at scale 1.5 gets 5.33x720 points.
        var escala = IsVisible && RenderScaling > 0 ? RenderScaling : tela.Escala;
        // Position is in pixels, while Width and Height are in points.
        Position = new PixelPoint(Quadro.X, Quadro.Y);
        Width = Quadro.Width / escala;
        Height = Quadro.Height / escala;

        // Once visible, the pixel rectangle is also applied directly. ConferirLargura reports if
        // it still came out different.
        if (OperatingSystem.IsWindows() && IsVisible)
            Win32DoArrasto.Posicionar(this, Quadro);
    }

    /// <summary>
    /// Confere, depois de aparecer, se o pedido de tamanho em pixels chegou inteiro
    /// na janela. Não corrige nada: só diz no diagnóstico.
    /// </summary>
    private void ConferirLargura()
    {
        if (_larguraConferida || !OperatingSystem.IsWindows()) return;
        if (Win32DoArrasto.RetanguloDaJanela(this) is not { } real) return;

        _larguraConferida = true;
        var pedido = $"{Quadro.Width}x{Quadro.Height} px";

        Diagnostico.Escrever(real.Width != Quadro.Width || real.Height != Quadro.Height
                ? $"arrasto: faixa {DragSides.ParaFio(Lado)} pedida com {pedido}, saiu com {real.Width}x{real.Height} px"
                : $"arrasto: faixa {DragSides.ParaFio(Lado)} com {pedido}");
    }

    private void AoEntrar(object? _, DragEventArgs evento)
    {
        ArrastoPorCima = true;
        _aceito = _tela is { } tela && _saida.Encostou(Lado, Arquivos(evento),
            PosicaoNaTela(evento, tela), tela);
        // None tells the drag source the drop is refused here.
        evento.DragEffects = _aceito ? DragDropEffects.Copy : DragDropEffects.None;
    }

    private void AoAndar(object? _, DragEventArgs evento)
    {
        // Andou is consulted only if the entry was accepted, and only when a screen is set.
        var vale = _aceito && _tela is { } tela && _saida.Andou(Lado, PosicaoNaTela(evento, tela), tela);
        evento.DragEffects = vale ? DragDropEffects.Copy : DragDropEffects.None;
    }

    private void AoSair(object? _, DragEventArgs evento) => Esquecer();

    private void AoSoltar(object? _, DragEventArgs evento)
    {
        ArrastoPorCima = false;

        // A refused drop clears _aceito without calling Saiu.
        if (!_aceito || _tela is not { } tela || !_saida.PodeSoltar(Lado))
        {
            _aceito = false;
            evento.DragEffects = DragDropEffects.None;
            return;
        }

        // Cleared before the send starts, so a later Esquecer does not call Saiu for a drop
        // already delivered.
        _aceito = false;
        evento.DragEffects = DragDropEffects.Copy;
        // The task is not awaited. SoltarAsync catches its own exceptions.
        _ = SoltarAsync(Arquivos(evento), PosicaoNaTela(evento, tela), tela);
    }

    private async Task SoltarAsync(IReadOnlyList<string> caminhos, double posDip, TelaDoArrasto tela)
    {
        try
        {
            await _saida.SoltouAsync(Lado, caminhos, posDip, tela);
        }
        catch (Exception erro)
        {
            // Ninguém espera esta tarefa; o erro vai para o diagnóstico.
            Diagnostico.Escrever($"arrasto pela borda {DragSides.ParaFio(Lado)} falhou: {erro.GetType().Name}: {erro.Message}");
        }
    }

    /// <summary>Onde o cursor está ao longo da faixa, em pontos do Avalonia dentro da tela.</summary>
    private double PosicaoNaTela(DragEventArgs evento, TelaDoArrasto tela)
    {
        var ponto = evento.GetPosition(this);
        // On a horizontal edge the position along the strip is X; on a vertical edge it is Y.
        return FaixasDaBorda.PosicaoNaTela(Quadro, tela, Lado, DragSides.BordaHorizontal(Lado) ? ponto.X : ponto.Y);
    }

    /// <summary>
    /// Only files with a local path are kept. With no file list, the result is an empty list.
    /// </summary>
    private static List<string> Arquivos(DragEventArgs evento)
        => evento.DataTransfer.TryGetFiles()?
            .OfType<IStorageFile>()
            .Select(a => a.TryGetLocalPath())
            .Where(caminho => !string.IsNullOrEmpty(caminho))
            .Select(caminho => caminho!)
            .ToList() ?? [];
}
