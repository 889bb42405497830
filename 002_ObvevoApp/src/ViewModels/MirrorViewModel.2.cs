using System.Diagnostics;
using System.Runtime.InteropServices;
using Obvevo.Core;
using Obvevo.Core.Protocol;
using Obvevo.Core.Transport;
using Obvevo.Mirror;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Obvevo.App.ViewModels;

/// <summary>Espelhamento de um aparelho no desktop: o vídeo, os números e o controle.</summary>
/// <remarks>
/// O quadro chega como BGRA e é copiado antes de ser desenhado. Dois <see cref="WriteableBitmap"/>
/// alternados, um sendo pintado enquanto o outro é mostrado, são o quadro que a interface desenha.
/// </remarks>
public sealed partial class MirrorViewModel : ViewModelBase, IDisposable
{
    private readonly ControlServer _servidor;
    private readonly string _deviceId;
    private MirrorSession? _sessao;
    private RemoteControl? _controle;

    // o quadro é lido na thread do decodificador e desenhado na thread da interface; a troca de um para o
    // outro passa sempre por essa trava
    private readonly Lock _trava = new();
    private byte[] _entrando = [];
    private byte[] _saindo = [];
    private int _largura, _altura;
    private bool _agendado;
    private WriteableBitmap? _frente, _fundo;

    // o diagnóstico conta os quadros desenhados pela interface
    private int _contados;
    private readonly Stopwatch _relogio = Stopwatch.StartNew();

    /// <summary>A origem decide o que ver: o que o <b>aparelho</b> está mostrando agora, ou a câmera dele.</summary>
    private readonly MirrorSource _origem;

    [ObservableProperty] public partial IImage? Frame { get; set; }
    [ObservableProperty] public partial string Summary { get; set; } = "Pedindo o espelho…";

    /// <summary>Diz se a sessão está ao vivo, na fase ativa.</summary>
    [ObservableProperty] public partial bool IsLive { get; set; }
    [ObservableProperty] public partial bool IsActive { get; set; } = true;
    [ObservableProperty] public partial bool IsControlling { get; set; }
    [ObservableProperty] public partial string ControlLabel { get; set; } = "Controlar";
    [ObservableProperty] public partial string? Failure { get; set; }

    /// <summary>A proporção do vídeo — a janela se ajusta a ela logo no primeiro quadro.</summary>
    [ObservableProperty] public partial double Aspect { get; set; } = 9.0 / 20.0;

    public event Action? CloseRequested;

    public MirrorViewModel(ControlServer servidor, string deviceId, string displayName,
        MirrorSource source = MirrorSource.device)
    {
        _servidor = servidor;
        _deviceId = deviceId;
        _origem = source;
        DeviceName = displayName;
    }

    public string DeviceName { get; }

    /// <summary>Só o que o aparelho está mostrando se controla — a câmera dele aponta para fora, não para a tela.</summary>
    public bool CanControl => _origem == MirrorSource.device;
    public bool ShowControl => IsLive && CanControl;
    public RemoteControl? Control => _controle;
    /// <summary>Ao vivo é o destaque de gravação; até lá, o neutro que diz que a conversa ainda está andando.</summary>
    public IBrush StatusBrush => IsLive ? Nocturne.Semantic.NegativeBrush : Nocturne.Neutral.S600Brush;

    public void Start()
    {
        var sessao = new MirrorSession(_servidor, _deviceId, Diagnostico.Escrever);
        _sessao = sessao;

        sessao.PhaseChanged += fase => NaInterface(() =>
        {
            IsLive = fase == MirrorPhase.active;
            OnPropertyChanged(nameof(StatusBrush));
            OnPropertyChanged(nameof(ShowControl));
            Summary = fase switch
            {
                MirrorPhase.awaitingGrant => _origem == MirrorSource.camera
                    ? "Autorize no aparelho — ele vai pedir para usar a câmera."
                    : "Autorize no aparelho — o Android pede a captura no próprio sistema.",
                MirrorPhase.streamStarting => "Estabelecendo a conexão de vídeo…",
                MirrorPhase.active => "Ao vivo",
                _ => Summary,
            };
        });

        sessao.FrameReady += AoQuadro;
        sessao.StatsReceived += stats => NaInterface(() =>
        {
            // Stats that arrive before the active phase would overwrite the phase's status text,
            // so they are ignored until then.
            if (!IsLive)
                return;
            Summary = $"{stats.Width}×{stats.Height} · {stats.Fps:F0} fps · {stats.Kbps:F0} kbps";
            // A zero dimension would give an infinite or NaN aspect, so the window keeps the
            // previous one.
            if (stats is { Width: > 0, Height: > 0 })
                Aspect = (double)stats.Width / stats.Height;
        });
        sessao.ControlMessage += envelope => _controle?.Handle(envelope);
        sessao.Ended += motivo => NaInterface(() =>
        {
            IsLive = false;
            IsActive = false;
            IsControlling = false;
            OnPropertyChanged(nameof(StatusBrush));
            OnPropertyChanged(nameof(ShowControl));
            Failure = motivo;
            Summary = motivo ?? "Espelhamento encerrado.";
            // encerrou sem motivo, foi o Parar — pede para sair; com motivo, o quadro fica lendo o que houve
            if (motivo is null)
                CloseRequested?.Invoke();
        });
        sessao.Start("auto", 1280, 30, _origem, MirrorFacing.back);
    }

    // copia, guarda e agenda um único Post por lote de quadros: cada quadro novo apenas sobrescreve o
    // da fila, e o que estava parado vira o próximo antes de o pintor pedir outro
    private void AoQuadro(int largura, int altura, byte[] bgra)
    {
        lock (_trava)
        {
            // The buffer is only reallocated when the frame's byte count changes; a frame of the
            // same size reuses it, so the decoder does not allocate per frame.
            if (_entrando.Length != bgra.Length)
                _entrando = new byte[bgra.Length];
            bgra.CopyTo(_entrando, 0);
            _largura = largura;
            _altura = altura;
            // If a draw is already queued, the newer frame simply overwrites the waiting one and
            // no second Post is made, so frames that arrive faster than the interface paints are
            // dropped rather than piling up.
            if (_agendado)
                return;
            _agendado = true;
        }
        Dispatcher.UIThread.Post(Desenhar, DispatcherPriority.Render);
    }

    private void Desenhar()
    {
        int largura, altura;
        lock (_trava)
        {
            // The flag is cleared under the lock before the swap, so a frame copied after this
            // point schedules a new draw instead of being lost.
            _agendado = false;
            // o quadro entrante passa a ser o que será desenhado; o antigo, livre, volta a esperar a
            // próxima cópia sem realocar
            (_entrando, _saindo) = (_saindo, _entrando);
            largura = _largura;
            altura = _altura;
        }
        // Before any frame has arrived, width and height are still zero and there is nothing to
        // paint.
        if (largura <= 0 || altura <= 0)
            return;

        var tamanho = new PixelSize(largura, altura);
        // Recreating both bitmaps on a size change drops the old front buffer, so no bitmap of the
        // previous size is ever painted with a frame of the new one; the aspect is updated here
        // too, so the window follows a rotation even before stats arrive.
        if (_fundo is null || _fundo.PixelSize != tamanho)
        {
            _fundo?.Dispose();
            _frente?.Dispose();
            _frente = null;
            _fundo = Criar(tamanho);
            Aspect = (double)largura / altura;
        }

        using (var pano = _fundo.Lock())
        {
            // Four bytes per BGRA pixel: a 1280-wide frame gives 5120 bytes per row.
            var linha = largura * 4;
            // RowBytes pode vir maior que a largura em bytes — o buffer do Avalonia é alinhado — e copiar
            // o quadro inteiro de uma vez deslocaria cada linha; sem enchimento ele cabe direto
            if (pano.RowBytes == linha)
                Marshal.Copy(_saindo, 0, pano.Address, linha * altura);
            else
                for (var i = 0; i < altura; i++)
                    Marshal.Copy(_saindo, i * linha, pano.Address + i * pano.RowBytes, linha);
        }

        // o bitmap recém-pintado passa a ser o que o cartão mostra, e o outro — livre depois do comit do
        // Render — é o próximo a ser escrito
        (_frente, _fundo) = (_fundo, _frente ?? Criar(tamanho));
        Frame = _frente;
        Contar();
    }

    private static WriteableBitmap Criar(PixelSize tamanho) =>
        new(tamanho, new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Opaque);

    private void Contar()
    {
        _contados++;
        if (_relogio.ElapsedMilliseconds < 2000)
            return;
        // Averaged over at least two seconds: 120 frames in 2000 ms logs 60.0 q/s.
        var fps = _contados * 1000.0 / _relogio.ElapsedMilliseconds;
        _contados = 0;
        _relogio.Restart();
        Diagnostico.Escrever($"espelho desenhando a {fps:F1} q/s");
    }

    [RelayCommand]
    private void ToggleControl()
    {
        if (_sessao is null)
            return;
        // A second press while control is active ends it instead of requesting it again.
        if (_controle is { IsActive: true })
        {
            _controle.Stop("user");
            IsControlling = false;
            ControlLabel = "Controlar";
            return;
        }

        // Each request builds a new RemoteControl bound to the current mirror id; the previous one
        // is replaced, and incoming control messages from then on go to this new one.
        var controle = new RemoteControl(_servidor, _deviceId, _sessao.MirrorId);
        _controle = controle;
        controle.Answered += (aceito, motivo) => NaInterface(() =>
        {
            IsControlling = aceito;
            ControlLabel = aceito ? "Parar controle" : "Controlar";
            if (!aceito)
                Summary = motivo ?? "O aparelho recusou o controle.";
        });
        controle.Stopped += motivo => NaInterface(() =>
        {
            IsControlling = false;
            ControlLabel = "Controlar";
            if (motivo is not null)
                Summary = motivo;
        });
        ControlLabel = "Autorize no aparelho…";
        // The request is not awaited; the outcome arrives through Answered on any thread and is
        // brought back to the interface.
        _ = controle.Request();
    }

    [RelayCommand]
    private void Stop() => CloseRequested?.Invoke();

    // os eventos chegam da rede e do decodificador, nunca da thread da interface
    private static void NaInterface(Action acao)
    {
        if (Dispatcher.UIThread.CheckAccess())
            acao();
        else
            Dispatcher.UIThread.Post(acao);
    }

    // o usuário decide parar: o aparelho recebe o encerramento e sai do MediaProjection
    public void Dispose()
    {
        _controle?.Stop("user");
        if (_sessao is { } sessao)
        {
            // The field is cleared before the asynchronous dispose starts, so a second Dispose
            // does not end the same session twice.
            _sessao = null;
            _ = sessao.DisposeAsync();
        }
        // The frame is cleared before the bitmaps are released, so the interface stops referencing
        // a bitmap that is about to be disposed.
        Frame = null;
        _frente?.Dispose();
        _fundo?.Dispose();
        _frente = null;
        _fundo = null;
    }
}
