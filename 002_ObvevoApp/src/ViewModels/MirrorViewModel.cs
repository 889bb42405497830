using System.Diagnostics;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Obvevo.Core;
using Obvevo.Core.Identity;
using Obvevo.Core.Protocol;
using Obvevo.Core.Transport;
using Obvevo.Mirror;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Obvevo.App.ViewModels;

/// <summary>
/// Item de aparelho confiável numa linha de listagem.
/// </summary>
public sealed class TrustedItem(TrustedPeer peer)
{
    public TrustedPeer Peer { get; } = peer;

    public string DisplayName => peer.DisplayName;

    /// <summary>
    /// The date uses the local time zone but invariant digits, so it always reads as dd/MM/yyyy.
    /// </summary>
    public string Subtitle =>
        AppTextos.F("%s · pareado em %s", peer.Platform,
            peer.PairedAt.LocalDateTime.ToString("dd/MM/yyyy",
                System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>
    /// This needs a fingerprint of at least 16 characters. The range throws on a shorter one.
    /// </summary>
    public string ShortFingerprint => peer.FingerprintHex[..16];

}

/// <summary>
/// Pede o espelho do aparelho pela conexão existente e desenha os quadros
/// conforme chegam — o próprio aviso de novo quadro é o gatilho do
/// desenho. Os bytes chegam na thread do leitor e são copiados sob a
/// trava; a interface troca os buffers e desenha em dois bitmaps
/// alternados (frente/fundo).
/// </summary>
public sealed partial class MirrorViewModel : ViewModelBase, IDisposable
{
    private readonly ControlServer _servidor;
    private readonly string _deviceId;
    private MirrorSession? _sessao;
    private RemoteControl? _controle;
    [ObservableProperty]
    private IImage? _frame;

    [ObservableProperty]
    private string _deviceName = string.Empty;
    public AppRotulos R { get; } = new();
    [ObservableProperty]
    private string _summary = AppTextos.T("Pedindo o espelho…");
    [ObservableProperty]
    private bool _isLive;

    [ObservableProperty]
    private bool _isActive = true;

    [ObservableProperty]
    private bool _isControlling;

    [ObservableProperty]
    private string _controlLabel = AppTextos.T("Controlar");

    [ObservableProperty]
    private string? _failure;

    // Razão largura/altura do quadro; vale 0.45 até chegar a dimensão real.
    [ObservableProperty]
    private double _aspect = 0.45;
    private int _largura;
    private int _altura;
    private bool _agendado;
    private WriteableBitmap? _frente, _fundo;
    // Buffers do quadro trocados entre o leitor e a interface sob a trava.
    private readonly Lock _trava = new();
    private byte[] _entrando = Array.Empty<byte>();
    private byte[] _saindo = Array.Empty<byte>();
    private int _contados;
    private readonly Stopwatch _relogio = Stopwatch.StartNew();
    private readonly MirrorSource _origem;
    public event Action? CloseRequested;

    public MirrorViewModel(ControlServer servidor, string deviceId,
        string displayName,
        MirrorSource source = MirrorSource.Screen)
    {
        _servidor = servidor;
        _deviceId = deviceId;
        _origem = source;
        DeviceName = displayName;
    }

    // O controle remoto só abre sobre o espelho da tela, nunca sobre a
    // câmera, e o botão só aparece com o espelho ao vivo.
    public bool CanControl => _origem == MirrorSource.Screen;

    public bool ShowControl => IsLive && CanControl;

    // O controle em si, criado quando o usuário pede para controlar.
    public RemoteControl? Control => _controle;

    public IBrush StatusBrush => IsLive ? Nocturne.Semantic.NegativeBrush : Nocturne.Neutral.S600Brush;

    /// <summary>
    /// O nome do aparelho mudou — espelho cujo dispositivo é outro, ou
    /// nome igual ao atual, volta falso.
    /// </summary>
    public bool Renomear(string deviceId, string nome)
    {
        // A view bound to another device ignores the rename.
        if (deviceId != _deviceId || nome == DeviceName)
        {
            return false;
        }
        DeviceName = nome;
        return true;
    }

    public void Start()
    {
        var sessao = new MirrorSession(_servidor, _deviceId, Diagnostico.Escrever);
        _sessao = sessao;
        sessao.PhaseChanged += fase => Invocar(() =>
        {
            // StatusBrush and ShowControl are computed from IsLive, so their changes are raised by
            // hand.
            IsLive = fase == MirrorPhase.Live;
            OnPropertyChanged(nameof(StatusBrush));
            OnPropertyChanged(nameof(ShowControl));
            // Fases sem frase própria mantêm o resumo atual.
            Summary = fase switch
            {
                // Câmera e captura de tela passam pelo mesmo preâmbulo —
                // a diferença é só quem mostra o aviso no aparelho.
                MirrorPhase.Requesting => _origem == MirrorSource.Camera
                    ? AppTextos.T("Autorize no aparelho — ele vai pedir para usar a câmera.")
                    : AppTextos.T("Autorize no aparelho — o Android pede a captura no próprio sistema."),
                MirrorPhase.Negotiating => AppTextos.T("Estabelecendo a conexão de vídeo…"),
                MirrorPhase.Live => AppTextos.T("Ao vivo"),
                _ => Summary
            };
        });
        sessao.FrameReady += AoQuadro;
        sessao.StatsReceived += stats => Invocar(() =>
        {
            // Statistics are ignored until live, so they never replace the consent or connection
            // messages.
            if (!IsLive)
            {
                return;
            }
            Summary = $"{stats.Width}×{stats.Height} · {stats.Fps:F0} fps · {stats.Kbps:F0} kbps";
            // Calibra a razão pelas dimensões informadas nas estatísticas.
            if (stats is { Width: > 0, Height: > 0 })
            {
                Aspect = stats.Width / (double)stats.Height;
            }
        });
        // Messages that arrive before any control is created are dropped.
        sessao.ControlMessage += envelope => _controle?.Handle(envelope);
        sessao.Ended += motivo => Invocar(() =>
        {
            IsLive = false;
            IsActive = false;
            IsControlling = false;
            OnPropertyChanged(nameof(StatusBrush));
            OnPropertyChanged(nameof(ShowControl));
            // A null reason is a normal end and closes the view. Any reason keeps the view open
            // and shows the failure instead.
            var falha = motivo is null ? null : NaTela(motivo);
            Failure = falha;
            Summary = falha ?? AppTextos.T("Espelhamento encerrado.");
            if (motivo is null)
            {
                CloseRequested?.Invoke();
            }
        });
        sessao.Start("auto", 1280, 30, _origem);
    }

    /// <remarks>
    /// Copia o quadro para o buffer de entrada sob a trava e agenda um único
    /// desenho na interface enquanto o anterior não tiver rodado.
    /// </remarks>
    private void AoQuadro(int largura, int altura, byte[] bgra)
    {
        lock (_trava)
        {
            // The input buffer is reallocated only when the frame byte count changes, so frames of
            // the same size reuse it.
            if (_entrando.Length != bgra.Length)
            {
                _entrando = new byte[bgra.Length];
            }
            bgra.CopyTo(_entrando, 0);
            _largura = largura;
            _altura = altura;
            // When a draw is already pending, this copy overwrites the buffer the pending draw
            // will read, so only the newest frame is drawn and older ones are dropped.
            if (_agendado)
            {
                return;
            }
            _agendado = true;
        }
        // The post happens outside the lock, and only the call that set the flag posts, so at most
        // one draw is queued at a time.
        Dispatcher.UIThread.Post(Desenhar, DispatcherPriority.Render);
    }

    private void Desenhar()
    {
        // Só a troca dos buffers e a leitura das dimensões ficam sob a
        // trava; o buffer de saída não é tocado pelo leitor.
        int largura;
        int altura;
        using (_trava.EnterScope())
        {
            // The flag is cleared before the swap, so a frame copied after this point schedules a
            // fresh draw instead of being lost.
            _agendado = false;
            (_saindo, _entrando) = (_entrando, _saindo);
            largura = _largura;
            altura = _altura;
        }
        // Before the first frame the dimensions are still 0, so nothing is drawn.
        if (largura <= 0 || altura <= 0)
        {
            return;
        }
        var tamanho = new PixelSize(largura, altura);
        // On a size change both bitmaps are discarded. The front is set to null so the swap below
        // creates a new back bitmap at the new size.
        if (_fundo is null || _fundo.PixelSize != tamanho)
        {
            _fundo?.Dispose();
            _frente?.Dispose();
            _frente = null;
            _fundo = Criar(tamanho);
            Aspect = largura / (double)altura;
        }
        CopiarParaPainel(_saindo, _fundo, largura, altura);
        // Troca frente/fundo, publica o quadro e conta os quadros desenhados.
        (_frente, _fundo) = (_fundo, _frente ?? Criar(new PixelSize(largura, altura)));
        // Each draw publishes the other bitmap instance. This lets the generated setter see a
        // change, and the bitmap just shown becomes the one written next time.
        Frame = _frente;
        Contar();
    }

    /// <summary>
    /// Conta os quadros desenhados e registra a taxa no diagnóstico a cada
    /// dois segundos.
    /// </summary>
    private void Contar()
    {
        _contados++;
        if (_relogio.ElapsedMilliseconds < 2000)
        {
            return;
        }
        // For example, 120 frames in 2000 ms gives 120 × 1000 / 2000 = 60.0 frames per second.
        var taxa = _contados * 1000.0 / _relogio.ElapsedMilliseconds;
        _contados = 0;
        _relogio.Restart();
        Diagnostico.Escrever($"espelho desenhando a {taxa:F1} q/s");
    }

    /// <summary>
    /// Bitmap BGRA opaco a 96 dpi para receber os quadros.
    /// </summary>
    private static WriteableBitmap Criar(PixelSize tamanho) =>
        new(tamanho, new Avalonia.Vector(96, 96),
            PixelFormat.Bgra8888, AlphaFormat.Opaque);

    private static void CopiarParaPainel(byte[] bgra, WriteableBitmap painel,
        int largura, int altura)
    {
        using var frame = painel.Lock();
        var linha = largura * 4;
        // RowBytes can exceed width × 4 when rows are padded. Only an exact match allows one block
        // copy. For example, 1280 × 720 copies 5120 × 720 = 3,686,400 bytes. The source must hold
        // at least width × 4 × height bytes.
        if (frame.RowBytes == linha)
        {
            Marshal.Copy(bgra, 0, frame.Address, linha * altura);
            return;
        }
        for (var y = 0; y < altura; y++)
        {
            Marshal.Copy(bgra, y * linha,
                frame.Address + (y * frame.RowBytes), linha);
        }
    }

    [RelayCommand]
    private void ToggleControl()
    {
        var sessao = _sessao;
        if (sessao is null)
        {
            return;
        }
        // A new request always replaces the previous control object, even one that has already
        // stopped.
        if (_controle is { IsActive: true } ativo)
        {
            ativo.Stop("user");
            IsControlling = false;
            ControlLabel = AppTextos.T("Controlar");
            return;
        }
        var controle = new RemoteControl(_servidor, _deviceId, sessao.MirrorId);
        _controle = controle;
        controle.Answered += (aceito, motivo) => Invocar(() =>
        {
            IsControlling = aceito;
            ControlLabel = AppTextos.T(aceito ? "Parar controle" : "Controlar");
            if (!aceito)
            {
                Summary = NaTela(motivo ?? "O aparelho recusou o controle.");
            }
        });
        controle.Stopped += motivo => Invocar(() =>
        {
            IsControlling = false;
            ControlLabel = AppTextos.T("Controlar");
            if (motivo is not null)
            {
                Summary = NaTela(motivo);
            }
        });
        ControlLabel = AppTextos.T("Autorize no aparelho…");
        controle.Request();
    }

    [RelayCommand]
    private void Stop() => CloseRequested?.Invoke();

    private static string NaTela(string motivo) =>
        AppTextos.OuGenerico(motivo,
            "O espelhamento parou por um erro; o diagnóstico tem os detalhes.");

    private static void Invocar(Action acao)
    {
        // Code already on the UI thread runs at once. Other threads queue the action on the UI
        // thread.
        if (Dispatcher.UIThread.CheckAccess())
        {
            acao();
            return;
        }
        Dispatcher.UIThread.Post(acao);
    }

    public void Dispose()
    {
        // Control is stopped before the session it was created over is disposed.
        _controle?.Stop("user");
        var sessao = _sessao;
        if (sessao is not null)
        {
            // The field is cleared first, so a second Dispose does not dispose the session again.
            // The disposal is not awaited.
            _sessao = null;
            _ = sessao.DisposeAsync();
        }
        // Desprende o painel antes de descartar o bitmap.
        Frame = null;
        _frente?.Dispose();
        _fundo?.Dispose();
        _frente = null;
        _fundo = null;
    }
}
