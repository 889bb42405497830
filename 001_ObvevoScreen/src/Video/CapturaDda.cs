/*
 * Captures one display through DXGI Desktop Duplication on a dedicated background thread and
 * copies each new desktop image into the GPU texture Ultima, raising FrameArrived with a GpuFrame
 * that points at it. StartAsync sets up the device, the optional cursor drawer and the first
 * duplication, then starts Laco. Laco calls Proximo while a duplication exists, and Recuperar
 * after Perder has dropped it. Cursor position and shape come from each acquired frame's info and
 * are drawn onto Ultima. When no new image arrives, the same texture can still be delivered for
 * RepeatLast or a cursor change. DisposeAsync stops the thread before releasing the shared
 * resources.
 */
using System.Runtime.InteropServices;
using Obvevo.Core.Screen.Api;
using SharpGen.Runtime;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using static Vortice.Direct3D11.D3D11;
using static Vortice.DXGI.DXGI;
using IDXGIResource = Vortice.DXGI.IDXGIResource;

namespace Obvevo.Screen.Video;

/// <summary>
/// Puxa os frames da tela pelo DXGI Desktop Duplication. Entrega as texturas na memória
/// da placa para o encoder, sem nunca trazer um pixel para a CPU.
/// </summary>
public sealed partial class CapturaDda : IFrameSource, IAsyncDisposable
{
    /// <summary>
    /// HRESULTs matched against AcquireNextFrame results and SharpGen exception codes; WAIT_TIMEOUT
    /// only means the desktop did not change within the wait.
    /// </summary>
    private const int DXGI_ERROR_WAIT_TIMEOUT = unchecked((int)0x887A0027);
    private const int DXGI_ERROR_ACCESS_LOST = unchecked((int)0x887A0026);
    private const int DXGI_ERROR_SESSION_DISCONNECTED = unchecked((int)0x887A0028);
    private const int DXGI_ERROR_DEVICE_REMOVED = unchecked((int)0x887A0005);
    private const int DXGI_ERROR_DEVICE_RESET = unchecked((int)0x887A0007);
    private const int E_ACCESSDENIED = unchecked((int)0x80070005);

    public string NomeDoAdaptador { get; private set; } = "";
    public string Metodo { get; private set; } = "?";

    /// <summary>
    /// Proximo clamps this to at least 1 ms before passing it to AcquireNextFrame, so 0 or a
    /// negative value becomes 1.
    /// </summary>
    public int EsperaMs { get; set; } = 8;

    /// <summary>Desenha o cursor sobre a imagem capturada. Padrão ligado.</summary>
    public bool DesenharPonteiro { get; init; } = true;

    /// <summary>
    /// The name given to the constructor; AcharSaida falls back to it when GdiName is empty.
    /// </summary>
    private readonly string _pedido;
    private readonly Action<string>? _registro;
    private IDXGIAdapter1? _adaptador;
    private long _luid;
    private IDXGIOutputDuplication? _dup;
    private Thread? _thread;
    /// <summary>
    /// Volatile because DisposeAsync and Perder set it while Laco reads it on the capture thread.
    /// </summary>
    private volatile bool _parar;
    /// <summary>
    /// Set by RepeatLast from any thread; the capture thread clears it whenever it delivers a
    /// frame.
    /// </summary>
    private volatile bool _repetir;
    private long _ultimoTCap;
    private int _erros;
    private bool _temImagem;
    private bool _primeiraAquisicaoRegistrada;
    private DesenhoDoPonteiro? _desenho;
    private FormaDoPonteiro? _formaBruta;      // na orientação do monitor, sem girar.
    private int _formasLidas;
    private int _formasRecusadas;
    /// <summary>
    /// Decides how long Recuperar waits between attempts and when it gives up.
    /// </summary>
    private readonly RecuoDeCaptura _recuo = new();

    public CapturaDda(string gdiName, Action<string>? registro = null)
    {
        _pedido = gdiName;
        _registro = registro;
        // A null name becomes "" here while _pedido stays null. AcharSaida then matches the
        // attached output whose desktop top-left is (0,0).
        GdiName = gdiName ?? "";
    }

    public string GdiName { get; private set; }
    public ID3D11Device Device { get; private set; } = null!;
    public ID3D11DeviceContext Contexto { get; private set; } = null!;
    public bool SuporteDeVideo { get; private set; }
    public int Largura { get; private set; }
    public int Altura { get; private set; }
    public ModeRotation Rotacao { get; private set; }
    public ID3D11Texture2D Ultima { get; private set; } = null!;

    public GpuFrame? UltimoQuadro
    {
        get
        {
            // Null until the first image has been copied into Ultima; the frame carries the time
            // of that last capture.
            if (!_temImagem || Ultima is null) return null;
            return new GpuFrame(Ultima.NativePointer, Largura, Altura, _ultimoTCap);
        }
    }

    public event Action<GpuFrame>? FrameArrived;
    public event Action<FrameSourceEvent>? StateChanged;
    /// <summary>Dispara a cada volta do laço que não entregou quadro novo.</summary>
    public event Action<long>? Passo;

    /// <summary>
    /// Lets DisposeAsync cut short the backoff wait in Recuperar.
    /// </summary>
    private readonly ManualResetEventSlim _acordar = new();
    /// <summary>
    /// Guards disposal of _dup between Perder on the capture thread and DisposeAsync.
    /// </summary>
    private readonly object _troca = new();
    private readonly EstadoDoPonteiro _ponteiro = new();
    private byte[] _bufForma = Array.Empty<byte>();

    /// <summary>
    /// Starting this far below zero keeps agora minus this value inside the long range, and that
    /// difference reads as a very long gap since the last delivery.
    /// </summary>
    private long _ultimaEntrega = long.MinValue / 4;
    public long IntervaloDoPonteiroNs { get => _ponteiro.IntervaloNs; set => _ponteiro.IntervaloNs = value; }
    public bool PonteiroDesenhado => _desenho is not null;
    public int QuadrosDoPonteiro => _ponteiro.QuadrosDoPonteiro;

    public Task StartAsync(CancellationToken ct)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("DXGI Desktop Duplication só existe no Windows");
        if (_thread is not null) throw new InvalidOperationException("captura já iniciada");

        // Setup runs on the thread pool. It throws if the first duplication returns Falha, leaving
        // no capture thread started.
        return Task.Run(() =>
        {
            ct.ThrowIfCancellationRequested();
            CriarDispositivo();
            if (DesenharPonteiro)
            {
                _desenho = DesenhoDoPonteiro.Criar(Device, Contexto, _registro);
                if (_desenho is not null) _registro?.Invoke($"ponteiro saida={GdiName} desenho=gpu");
            }

            // hr0 is only used for the error message.
            var primeira = Duplicar(out int hr0);
            if (primeira is ResultadoDaTentativa.Falha)
                throw new InvalidOperationException(
                    $"DuplicateOutput falhou em {GdiName} hr=0x{hr0:X8}");

            if (primeira is ResultadoDaTentativa.AreaSegura)
            {
                // A área segura do UAC de início já passa marcada, sem contar como perda.
                _recuo.Comecar(Relogio.AgoraNs());
                _recuo.Depois(primeira, Relogio.AgoraNs());
            }

            // A background thread does not keep the process alive, and AboveNormal helps it meet
            // AcquireNextFrame deadlines.
            _thread = new Thread(Laco) { IsBackground = true, Name = "screen-captura", Priority = ThreadPriority.AboveNormal };
            _thread.Start();
        }, ct);
    }

    /// <summary>
    /// The next loop pass without a new image re-delivers the last frame stamped with the current
    /// time.
    /// </summary>
    public void RepeatLast() => _repetir = true;

    // ---- adaptador -------------------------------------------------------

    private string AcharSaida(out IDXGIAdapter1? adaptador, out IDXGIOutput? saida)
    {
        // Enumerates every adapter and output. It keeps the first attached output whose device
        // name matches alvo case-insensitively, or the output at desktop origin when alvo is null.
        // It returns that output's name, or "" when nothing matched.
        adaptador = null; saida = null;
        using var fabrica = CreateDXGIFactory1<IDXGIFactory1>();
        var alvo = string.IsNullOrEmpty(GdiName) ? _pedido : GdiName;
        for (uint ia = 0; fabrica.EnumAdapters1(ia, out var adp).Success; ia++)
        {
            bool usado = false;
            for (uint io = 0; adp.EnumOutputs(io, out var sai).Success; io++)
            {
                var d = sai.Description;
                var r = d.DesktopCoordinates;
                bool casa = d.AttachedToDesktop && (alvo is null
                    ? r.Left == 0 && r.Top == 0
                    : string.Equals(d.DeviceName, alvo, StringComparison.OrdinalIgnoreCase));
                // Once matched, alvo becomes the real device name and saida is non-null, so no
                // later output can replace it. The continue skips Dispose because the output and
                // adapter are handed back.
                if (casa && saida is null) { saida = sai; adaptador = adp; usado = true; alvo = d.DeviceName; continue; }
                sai.Dispose();
            }
            // Adapters with no kept output are released here; the kept one is returned through the
            // out parameter.
            if (!usado) adp.Dispose();
        }
        return alvo ?? "";
    }

    private static bool Seguro(int hr) => hr is E_ACCESSDENIED or DXGI_ERROR_SESSION_DISCONNECTED;

    // ---- laço ------------------------------------------------------------

    private void Laco()
    {
        // A null _dup means access was lost, so each pass retries Recuperar instead of acquiring.
        while (!_parar)
        {
            try
            {
                if (_dup is null) { Recuperar(); continue; }
                Proximo();
            }
            catch (Exception ex)
            {
                // Logs the first three errors and then every hundredth, so a repeating failure
                // does not flood the log.
                if (++_erros <= 3 || _erros % 100 == 0) _registro?.Invoke($"captura erro n={_erros} {ex}");
                // Device removal or reset ends the thread with Failed; any other exception sleeps
                // 5 ms and retries.
                if (ex is SharpGenException g && g.ResultCode.Code is DXGI_ERROR_DEVICE_REMOVED or DXGI_ERROR_DEVICE_RESET)
                {
                    StateChanged?.Invoke(FrameSourceEvent.Failed);
                    break;
                }
                Thread.Sleep(5);
            }
        }
    }

    private void Proximo()
    {
        int espera = Math.Max(1, EsperaMs);
        var nuncaPresentou = !_temImagem;
        // With the cursor drawn and an image already present, _ponteiro picks the wait from the
        // time since the last delivery, starting from espera.
        if (!nuncaPresentou && _desenho is not null)
            espera = _ponteiro.EsperaMs(Relogio.AgoraNs(), _ultimaEntrega, espera);
        var hr = _dup!.AcquireNextFrame((uint)espera, out var info, out var resource);
        var agora = Relogio.AgoraNs();

        // Logged once, on the first acquire that did not time out.
        if (!_primeiraAquisicaoRegistrada && hr.Code != DXGI_ERROR_WAIT_TIMEOUT)
        {
            _primeiraAquisicaoRegistrada = true;
            _registro?.Invoke($"dda primeira aquisicao hr=0x{hr.Code:X8} ultima_apresentacao={info.LastPresentTime} acumulados={info.AccumulatedFrames} recurso={resource is not null}");
        }

        // A timeout leaves no frame held, so ReleaseFrame must not be called.
        if (hr.Code == DXGI_ERROR_WAIT_TIMEOUT) { SemImagemNova(agora); return; }
        // Any other failure drops the duplication through Perder and lets Laco move to Recuperar.
        if (hr.Failure) { resource?.Dispose(); Perder(hr.Code, agora); return; }

        bool novo;
        try
        {
            // Read before the image check, because DXGI can report mouse-only updates with no new
            // desktop image.
            LerPonteiro(in info);
            novo = resource is not null && QuadroNovo(info.LastPresentTime, info.AccumulatedFrames, _temImagem);
            if (novo)
            {
                using var tex = resource!.QueryInterface<ID3D11Texture2D>();
                // The acquired surface is only valid until ReleaseFrame, so it is copied into
                // Ultima, which outlives it.
                Contexto.CopyResource(Ultima, tex);
                _temImagem = true;
                _ultimoTCap = agora;
                _ponteiro.ImagemNova();
                _ponteiro.ChegouImagem(agora);
                // The fresh copy replaces whatever cursor had been drawn on Ultima, so the cursor
                // is drawn again on top of it.
                _desenho?.Esquecer();
                RefazerPonteiro();
            }
        }
        finally
        {
            // The finally releases the frame even when the copy or the pointer read throws; DXGI
            // requires this before the next AcquireNextFrame.
            resource?.Dispose();
            _dup.ReleaseFrame();
        }

        if (novo)
        {
            _repetir = false;
            // Delivered only after ReleaseFrame, so subscribers never run while a duplication
            // frame is held.
            Entregar(new GpuFrame(Ultima.NativePointer, Largura, Altura, agora), agora);
            return;
        }
        SemImagemNova(agora);
    }

    private void SemImagemNova(long agora)
    {
        // A pending repeat comes first, then a cursor-only frame; otherwise Passo reports an idle
        // pass.
        if (_repetir && UltimoQuadro is { } u)
        {
            _repetir = false;
            RefazerPonteiro();
            // Same texture and size with only the timestamp replaced.
            var f = u with { TCapNs = agora };
            Entregar(f, agora);
            return;
        }
        if (PonteiroPodeSair(agora)) { SairPeloPonteiro(agora); return; }
        Passo?.Invoke(agora);
    }

    private void Entregar(GpuFrame f, long agora)
    {
        _ultimaEntrega = agora;
        FrameArrived?.Invoke(f);
    }

    private bool PonteiroPodeSair(long agora) =>
        _desenho is not null && _temImagem && _ponteiro.PodeSair(agora, _ultimaEntrega);

    private void SairPeloPonteiro(long agora)
    {
        // Draws the current cursor onto Ultima and delivers the unchanged desktop image under a
        // new timestamp.
        RefazerPonteiro();
        _ultimoTCap = agora;
        _ponteiro.Saiu();
        Entregar(new GpuFrame(Ultima.NativePointer, Largura, Altura, agora), agora);
    }

    private void RefazerPonteiro()
    {
        // Does nothing unless the cursor state is pending. It draws the raw shape at the position
        // mapped into image space for the current rotation, or erases it when it should not be
        // shown.
        if (_desenho is null || !_ponteiro.Pendente) return;
        try
        {
            if (_ponteiro.DeveDesenhar && _formaBruta is { } forma)
                _desenho.Desenhar(GeometriaDoPonteiro.NaImagem(_ponteiro.X, _ponteiro.Y,
                    forma.Largura, forma.Altura, Largura, Altura, Rotacao));
            else _desenho.Apagar();
            _ponteiro.Desenhado();
        }
        catch (SharpGenException e) when (e.ResultCode.Code is not DXGI_ERROR_DEVICE_REMOVED and not DXGI_ERROR_DEVICE_RESET)
        { DesligarPonteiro(e); }
    }

    private void DesligarPonteiro(SharpGenException e)
    {
        _registro?.Invoke($"ponteiro desligado saida={GdiName} hr=0x{e.ResultCode.Code:X8} {e.Message} (a captura segue sem o cursor)");
        // Once _desenho is null, every later pointer read and redraw is skipped.
        _desenho?.Dispose();
        _desenho = null;
    }

    // ---- ponteiro --------------------------------------------------------------------
    private void LerPonteiro(in OutduplFrameInfo info)
    {
        try { LerPonteiroSemGuarda(in info); }
        catch (SharpGenException e)
        when (e.ResultCode.Code is not DXGI_ERROR_DEVICE_REMOVED and not DXGI_ERROR_DEVICE_RESET)
        { DesligarPonteiro(e); }
    }

    private void LerPonteiroSemGuarda(in OutduplFrameInfo info)
    {
        // Nothing is read while cursor drawing is off.
        if (_desenho is null) return;

        // A LastMouseUpdateTime of zero means this frame has no new position.
        if (info.LastMouseUpdateTime != 0)
        {
            var p = info.PointerPosition;
            _ponteiro.Posicao(p.Visible, p.Position.X, p.Position.Y);
        }

        uint pedido = info.PointerShapeBufferSize;
        // A zero size means the shape did not change in this frame.
        if (pedido == 0) return;

        // The buffer only grows, and is reused across shape changes.
        if (_bufForma.Length < pedido) _bufForma = new byte[pedido];
        SharpGen.Runtime.Result hr;
        uint usado;
        OutduplPointerShapeInfo cabec;
        // Pinned so the GC cannot move the array while native code writes into it.
        var fixo = GCHandle.Alloc(_bufForma, GCHandleType.Pinned);
        try
        {
            hr = _dup!.GetFramePointerShape(pedido, fixo.AddrOfPinnedObject(), out usado, out cabec);
        }
        finally
        {
            fixo.Free();
        }

        // The span is limited to the smaller of the requested and written sizes.
        var forma = hr.Failure
            ? null
            : FormaDoPonteiro.De(cabec.Type, (int)cabec.Width, (int)cabec.Height, (int)cabec.Pitch,
                _bufForma.AsSpan(0, (int)Math.Min(pedido, usado)));
        if (forma is null)
        {
            // A rejected shape clears the stored one. Only the first three rejections are logged.
            _formaBruta = null;
            _ponteiro.SemForma();
            if (++_formasRecusadas <= 3) _registro?.Invoke(
                $"ponteiro forma recusada saida={GdiName} hr=0x{hr.Code:X8} tipo={cabec.Type} {cabec.Width}x{cabec.Height} passo={cabec.Pitch} bytes={pedido}");
            return;
        }

        _formaBruta = forma;
        // The drawer receives the shape rotated to the image, while _formaBruta keeps monitor
        // orientation for the position mapping.
        _desenho!.DefinirForma(forma.Girada(Rotacao));
        _ponteiro.FormaNova();
        if (++_formasLidas <= 3) _registro?.Invoke(
            $"ponteiro forma saida={GdiName} tipo={forma.Tipo} {forma.Largura}x{forma.Altura} inverte={forma.Inverter is not null}");
    }

    /// <summary>
    /// Example: LastPresentTime 0 with 0 accumulated frames is a mouse-only update, so it is false
    /// once an image exists and true before the first image.
    /// </summary>
    internal static bool QuadroNovo(long ultimaApresentacao, uint acumulados, bool temImagem) =>
        (ultimaApresentacao != 0 && acumulados > 0) || !temImagem;

    // ---- perda -----------------------------------------------------------

    private void Perder(int hr, long agora)
    {
        _registro?.Invoke($"dda perdeu acesso saida={GdiName} hr=0x{hr:X8}");
        // Locked so DisposeAsync cannot dispose the same duplication concurrently.
        lock (_troca) { _dup?.Dispose(); _dup = null; }

        if (hr is DXGI_ERROR_DEVICE_REMOVED or DXGI_ERROR_DEVICE_RESET)
        {
            _registro?.Invoke("dda dispositivo removido; a sessão recria o motor");
            StateChanged?.Invoke(FrameSourceEvent.Failed);
            _parar = true;
            return;
        }

        // With _dup null and the backoff started, the next pass of Laco goes to Recuperar.
        _recuo.Comecar(agora);
        StateChanged?.Invoke(FrameSourceEvent.AccessLost);
    }

    private void Recuperar()
    {
        var agora = Relogio.AgoraNs();
        var r = Duplicar(out int hr);
        // The backoff sees each attempt's result and returns the wait, whether the secure desktop
        // was entered, and whether to give up.
        var passo = _recuo.Depois(r, Relogio.AgoraNs());

        if (r == ResultadoDaTentativa.Ok)
        {
            _registro?.Invoke($"dda recuperado saida={GdiName} em_ms={(Relogio.AgoraNs() - agora) / 1_000_000}");
            StateChanged?.Invoke(FrameSourceEvent.Recovered);
            return;
        }
        if (passo.EntrouNaAreaSegura)
        {
            _registro?.Invoke($"dda area segura saida={GdiName} hr=0x{hr:X8}");
            StateChanged?.Invoke(FrameSourceEvent.SecureDesktop);
        }

        if (passo.Desistir)
        {
            _registro?.Invoke($"dda desistiu saida={GdiName} hr=0x{hr:X8} depois de 25 s");
            StateChanged?.Invoke(FrameSourceEvent.Failed);
            _parar = true;
            return;
        }
        Passo?.Invoke(Relogio.AgoraNs());
        // DisposeAsync sets _acordar, which ends this wait early.
        _acordar.Wait(passo.EsperaMs);
    }

    public ValueTask DisposeAsync()
    {
        // The thread is stopped and joined, for at most 2000 ms, before anything it uses is
        // disposed.
        _parar = true;
        _acordar.Set();
        EsperaDeThread.Juntar(_thread, 2000);
        lock (_troca) { _dup?.Dispose(); _dup = null; }
        if (_desenho is not null)
        {
            _registro?.Invoke($"ponteiro resumo saida={GdiName} quadros_do_ponteiro={_ponteiro.QuadrosDoPonteiro} formas={_formasLidas} " +
                $"recusadas={_formasRecusadas} visivel_no_fim={_ponteiro.Visivel}");
            _desenho.Dispose();
            _desenho = null;
        }
        // The texture, context, device and adapter are released last, after the duplication and
        // the cursor drawer that depend on them.
        Ultima?.Dispose();
        Contexto?.ClearState();
        Contexto?.Dispose();
        Device?.Dispose();
        _adaptador?.Dispose();
        _acordar.Dispose();
        return ValueTask.CompletedTask;
    }

}
