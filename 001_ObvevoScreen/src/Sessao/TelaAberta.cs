namespace Obvevo.Screen.Sessao;

using System.Threading;
using Obvevo.Core.Screen.Api;

/// <summary>
/// Uma tela que está aberta: o vídeo (codificador + fonte de quadros) e o monitor virtual que o sistema enxerga.
/// Compartilhada pelos canais que a usam; é dona dos dois e, por isso, <b>só esta classe fecha</b>.
/// </summary>
public sealed class TelaAberta
{
    /// <summary>
    /// Guards only the last config.
    /// </summary>
    private readonly Lock _trava = new();
    private byte[]? _ultimaConfig;
    private int _morta; // 1 = a fonte encerrou por conta própria
    private int _fechada;

    public TelaAberta(ChaveDaTela chave, PedidoDeVideo pedido, IVideoDaTela video, IVirtualMonitor? monitor)
    {
        Chave = chave;
        Pedido = pedido;
        Video = video;
        Monitor = monitor;
        video.Fonte.StateChanged += AoMudarAFonte;
    }

    public ChaveDaTela Chave { get; }

    public PedidoDeVideo Pedido { get; }

    public IVideoDaTela Video { get; }

    /// <summary>Nulo quando o quadro foi escolhido por nome, sem monitor virtual à mão.</summary>
    public IVirtualMonitor? Monitor { get; }

    /// <summary>Quantos canais usam a tela agora — quem chega soma, quem vai embora subtrai.</summary>
    public int Usos { get; internal set; }

    /// <summary>Última config de vídeo emitida, em bytes, para mandar a quem chega num canal já existente.</summary>
    public byte[]? UltimaConfig
    {
        get { using (_trava.EnterScope()) return _ultimaConfig; }
        set { using (_trava.EnterScope()) _ultimaConfig = value; }
    }

    /// <summary>Dispara se a fonte encerrar por conta própria (ex.: monitor virtual removido).</summary>
    public event Action? Morreu;

    /// <summary><c>true</c> depois que <see cref="Morreu"/> já foi chamado — quem abre não anexa canal a tela morta.</summary>
    public bool Morta => Volatile.Read(ref _morta) != 0;

    private void AoMudarAFonte(FrameSourceEvent e)
    {
        // Only Failed counts, and the exchange lets just the first one through, so Morreu fires at
        // most once even if Failed repeats or arrives on two threads.
        if (e != FrameSourceEvent.Failed || Interlocked.Exchange(ref _morta, 1) != 0) return;
        Morreu?.Invoke();
    }

    public bool Fechada => Volatile.Read(ref _fechada) != 0;

    public async ValueTask FecharAsync()
    {
        // The first caller wins; later or concurrent calls return at once, so video and monitor
        // are disposed once.
        if (Interlocked.Exchange(ref _fechada, 1) != 0) return;
        // Unsubscribing first keeps an Ended raised while the video is disposed from firing
        // Morreu.
        Video.Fonte.StateChanged -= AoMudarAFonte;
        // The finally still releases the monitor if disposing the video throws.
        try
        {
            await Video.DisposeAsync().ConfigureAwait(false);
        }
        finally
        {
            // O monitor é solto depois do vídeo.
            if (Monitor is not null) await Monitor.DisposeAsync().ConfigureAwait(false);
        }
    }
}
