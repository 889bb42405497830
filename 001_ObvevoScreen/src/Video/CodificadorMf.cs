/*
 * Wraps a Media Foundation H.264 encoder transform behind IVideoEncoder: Criar picks a hardware or
 * software transform, and Configurar sets it up for low-latency constant bitrate with IDR frames
 * on request. Hardware frames go in as D3D11 textures through EntrarHardware, gated by credits and
 * an in-flight count that a background event thread updates as the transform asks for input and
 * reports output. Software frames, from a GPU texture or from memory, are copied into a memory
 * buffer, and the output is drained right after each input. Both paths record each sample's
 * capture time in _porTempo, so Publicar can recover the capture time, refresh flag and encode
 * latency when the matching access unit comes out, split it into Annex B parts and raise Encoded.
 * _trava serializes input, output draining and the shutdown messages between the caller and the
 * event thread.
 */
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using Obvevo.Core.Screen.Api;
using SharpGen.Runtime;
using Vortice.Direct3D11;
using Vortice.MediaFoundation;
using static Vortice.MediaFoundation.MediaFactory;

namespace Obvevo.Screen.Video;

/// <summary>
/// Codificador H.264 por Media Foundation. No hardware é um MFT assíncrono: os créditos
/// chegam pelos eventos NEED_INPUT, a saída pelos eventos HAVE_OUTPUT, numa thread própria,
/// com no máximo 2 quadros em voo. No software é um MFT síncrono alimentado pela memória.
/// </summary>
public sealed class CodificadorMf : IVideoEncoder, IAsyncDisposable
{
    /// <summary>
    /// Media Foundation identifiers used both to enumerate H.264 encoders and to build the input
    /// and output media types.
    /// </summary>
    private static readonly Guid MFMediaType_Video   = new("73646976-0000-0010-8000-00AA00389B71");
    private static readonly Guid MFVideoFormat_H264  = new("34363248-0000-0010-8000-00AA00389B71");
    private static readonly Guid MFVideoFormat_NV12  = new("3231564E-0000-0010-8000-00AA00389B71");
    private static readonly Guid MFT_CATEGORY_VIDEO_ENCODER = new("f79eac7d-e545-4387-bdee-d647d7bde42a");
    private static readonly Guid MF_LOW_LATENCY = new("9c27891a-ed7a-40e1-88e8-b22727a024ee");

    /// <summary>
    /// HRESULTs that the input, output and event paths treat as normal flow rather than as
    /// failures.
    /// </summary>
    private const int MF_E_TRANSFORM_NEED_MORE_INPUT = unchecked((int)0xC00D6D72);
    private const int MF_E_TRANSFORM_STREAM_CHANGE = unchecked((int)0xC00D6D61);
    private const int MF_E_NOTACCEPTING = unchecked((int)0xC00D36B5);
    private const int MF_E_SHUTDOWN = unchecked((int)0xC00D3E85);
    /// <summary>
    /// MFTEnumEx flags: hardware enumeration combines HARDWARE with ASYNCMFT, software uses
    /// SYNCMFT, and both sort and filter.
    /// </summary>
    private const uint MFT_ENUM_FLAG_SYNCMFT = 0x1;
    private const uint MFT_ENUM_FLAG_ASYNCMFT = 0x2;
    private const uint MFT_ENUM_FLAG_HARDWARE = 0x4;
    private const uint MFT_ENUM_FLAG_SORTANDFILTER = 0x40;
    /// <summary>
    /// Output stream flags: if either is set, the transform supplies its own output samples (see
    /// _eleAloca).
    /// </summary>
    private const int MFT_OUTPUT_STREAM_PROVIDES_SAMPLES = 0x100;
    private const int MFT_OUTPUT_STREAM_CAN_PROVIDE_SAMPLES = 0x200;
    /// <summary>
    /// Upper bound on hardware frames submitted but not yet returned as output; EntrarHardware
    /// refuses input at this count.
    /// </summary>
    private const int MaxEmVoo = 2;
    /// <summary>
    /// Cópia de imagem 2D da Media Foundation, com passos de origem e destino distintos.
    /// </summary>
    [DllImport("mfplat.dll")]
    private static extern int MFCopyImage(nint dst, int dstStride, nint src, int srcStride,
        uint widthInBytes, uint lines);

    /// <summary>
    /// Set to 1 by the first IniciarMf call; Interlocked.Exchange makes sure MFStartup runs at most
    /// once per process.
    /// </summary>
    private static int _mfIniciado;

    private readonly IMFTransform _mft;
    private readonly CodecApi _api;
    private readonly object _trava = new();
    /// <summary>
    /// Keyed by sample time in 100 ns units; holds the capture time in ns, the refresh flag and the
    /// Stopwatch timestamp at submission, and Publicar looks it up by the output sample's time.
    /// </summary>
    private readonly Dictionary<long, (long TCap, bool Refresh, long TDentro)> _porTempo = new();
    private readonly Action<string>? _registro;
    private readonly bool _garantirCor709;
    private readonly ID3D11Device _dev;
    private readonly ID3D11DeviceContext _ctx;
    /// <summary>
    /// DXGI device manager, hardware only, that lets the transform read textures from the capture
    /// device.
    /// </summary>
    private readonly IMFDXGIDeviceManager? _gerente;
    private readonly IMFMediaEventGenerator? _eventos;
    private readonly Thread? _threadEventos;
    /// <summary>
    /// Input credits: the event thread adds one per NEED_INPUT without holding the lock, and
    /// EntrarHardware takes one per accepted frame.
    /// </summary>
    private int _creditos;
    /// <summary>
    /// Frames submitted to the hardware transform minus outputs received; guarded by _trava.
    /// </summary>
    private int _emVoo;
    /// <summary>A cópia para CPU da textura da captura: o caminho do software parte dela.</summary>
    private ID3D11Texture2D? _staging;
    /// <summary>
    /// True when the transform supplies output samples; otherwise UmaSaida reuses its own _saida
    /// sample.
    /// </summary>
    private bool _eleAloca;
    /// <summary>
    /// Size of the output buffer allocated when this object supplies the sample.
    /// </summary>
    private int _tamanhoSaida;
    /// <summary>
    /// Reused output sample, created on first need and discarded by LerSaida after a format change.
    /// </summary>
    private IMFSample? _saida;
    /// <summary>
    /// Set from any thread by ForceIdr and consumed under the lock just before the next input.
    /// </summary>
    private volatile bool _forcarIdr;
    /// <summary>
    /// Shutdown flag: makes Encode and EncodeFromMemory return false and stops the event loop.
    /// </summary>
    private volatile bool _fim;

    public Amostras TCod { get; } = new();
    public Amostras TMap { get; } = new();
    /// <summary>
    /// Last SPS/PPS seen in the stream; passed back to AnnexB.Separar and attached to keyframes.
    /// </summary>
    private byte[]? _config;
    /// <summary>
    /// Last SPS correction action that was logged, so each new action is logged only once.
    /// </summary>
    private string? _ultimaAcaoSps;

    /// <summary>
    /// The transform passed in stays owned by the caller if construction throws; only the objects
    /// created here are released in the catch.
    /// </summary>
    private CodificadorMf(ID3D11Device dispositivo, EncoderSettings s, IMFTransform mft,
        string nome, bool hardware, bool garantirCor709, Action<string>? registro)
    {
        _dev = dispositivo;
        _ctx = dispositivo.ImmediateContext;
        _mft = mft;
        Name = nome;
        IsHardware = hardware;
        Settings = s;
        _garantirCor709 = garantirCor709;
        _registro = registro;
        try
        {
            if (hardware)
            {
                // Desbloqueia o MFT assíncrono e exige D3D11_AWARE para receber texturas.
                using (var a = mft.Attributes)
                {
                    // The unlock attribute is set only when the transform reports itself
                    // asynchronous.
                    if (a.GetUInt32(TransformAttributeKeys.TransformAsync, out uint ehAssincrono).Success
                        && ehAssincrono != 0)
                    {
                        a.Set(TransformAttributeKeys.TransformAsyncUnlock, 1u);
                    }
                    bool extTextura = a.GetUInt32(TransformAttributeKeys.D3D11Aware, out uint dta).Success && dta != 0;
                    registro?.Invoke($"codificador hardware assincrono={ehAssincrono != 0} d3d11={extTextura}");
                    // Without D3D11_AWARE the transform cannot take texture input, so the
                    // constructor throws and Criar moves on to the next hardware candidate.
                    if (!extTextura)
                    {
                        // Sem D3D11_AWARE não há entrada de textura: recusa e o seguinte é tentado.
                        throw new NotSupportedException("MFT de hardware sem D3D11_AWARE");
                    }
                }
                // The manager is reset to the same device that produced the textures before it is
                // handed to the transform, so the texture buffers built in EntrarHardware come
                // from a device the transform knows.
                _gerente = MFCreateDXGIDeviceManager();
                _gerente.ResetDevice(dispositivo);
                mft.ProcessMessage(TMessageType.MessageSetD3DManager, (nuint)_gerente.NativePointer);
            }
            // ICodecAPI wrapper used for low latency, rate control, GOP size and forced keyframes;
            // Configurar handles the case where it is null.
            _api = CodecApi.De(mft.NativePointer);
            // Configuration comes before the streaming messages because media types and codec
            // properties are set while the transform is not yet streaming.
            Configurar();
            if (hardware)
            {
                _eventos = mft.QueryInterface<IMFMediaEventGenerator>();
                _threadEventos = new Thread(LacoDeEventos)
                {
                    IsBackground = true,
                    Name = "screen-codificador"
                };
            }
            mft.ProcessMessage(TMessageType.MessageNotifyBeginStreaming, 0);
            mft.ProcessMessage(TMessageType.MessageNotifyStartOfStream, 0);
            // The event thread starts last, so a constructor that fails earlier never leaves a
            // running thread behind.
            _threadEventos?.Start();
        }
        catch
        {
            _api?.Dispose();
            _eventos?.Dispose();
            _gerente?.Dispose();
            throw;
        }
    }

    public string Name { get; }
    public bool IsHardware { get; }
    public EncoderSettings Settings { get; }
    public event Action<EncodedAccessUnit>? Encoded;
    public event Action<string>? Failed;

    private static void IniciarMf()
    {
        if (Interlocked.Exchange(ref _mfIniciado, 1) == 0)
            MFStartup(false).CheckError();
    }

    /// <summary>
    /// Auto-diagnóstico do codificador: quais MFTs de vídeo H.264 a Media Foundation enumera
    /// como hardware (assíncronos) e como software (síncronos).
    /// </summary>
    public static (IReadOnlyList<string> Hardware, IReadOnlyList<string> Software) Listar(
        Action<string>? registro = null)
    {
        // Off Windows there is nothing to enumerate, so two empty lists come back instead of an
        // exception.
        if (!OperatingSystem.IsWindows())
            return ([], []);
        IniciarMf();
        var saida = new RegisterTypeInfo
        {
            GuidMajorType = MFMediaType_Video,
            GuidSubtype = MFVideoFormat_H264
        };
        var hw = Nomes(MFT_ENUM_FLAG_HARDWARE | MFT_ENUM_FLAG_ASYNCMFT |
                       MFT_ENUM_FLAG_SORTANDFILTER, saida, registro);
        var sw = Nomes(MFT_ENUM_FLAG_SYNCMFT | MFT_ENUM_FLAG_SORTANDFILTER, saida, registro);
        registro?.Invoke($"mft hardware n={hw.Count} [{string.Join("; ", hw)}] " +
                         $"software n={sw.Count} [{string.Join("; ", sw)}]");
        return (hw, sw);
    }

    /// <summary>
    /// If MFTEnumEx fails, its HRESULT is logged and the names gathered so far are returned, so a
    /// diagnostic never throws.
    /// </summary>
    private static List<string> Nomes(uint flags, RegisterTypeInfo saida, Action<string>? registro)
    {
        var nomes = new List<string>();
        try
        {
            using var col = MFTEnumEx(MFT_CATEGORY_VIDEO_ENCODER, flags, null, saida);
            foreach (var at in col)
                using (at)
                    nomes.Add(NomeDe(at));
        }
        catch (SharpGenException e)
        {
            registro?.Invoke($"mft MFTEnumEx flags=0x{flags:X} hr=0x{e.ResultCode.Code:X8}");
        }
        return nomes;
    }

    /// <summary>
    /// An activation with no friendly name, or one whose read fails, gets a placeholder name.
    /// </summary>
    private static string NomeDe(IMFActivate at)
    {
        try
        {
            return at.GetAllocatedString(TransformAttributeKeys.MftFriendlyNameAttribute) ?? "(sem nome)";
        }
        catch (SharpGenException)
        {
            return "(sem nome)";
        }
    }

    public static CodificadorMf Criar(ID3D11Device dispositivo, EncoderSettings s,
        bool preferirHardware, bool aceitaTextura, Action<string>? registro = null,
        bool garantirCor709 = true)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Media Foundation só existe no Windows");
        IniciarMf();
        var saida = new RegisterTypeInfo
        {
            GuidMajorType = MFMediaType_Video,
            GuidSubtype = MFVideoFormat_H264
        };
        // Hardware is tried only when it is preferred and the caller can supply textures, because
        // the hardware constructor accepts nothing but texture input.
        if (preferirHardware && aceitaTextura)
        {
            // Todos os hardwares em ordem: o primeiro que instancia e aceita a configuração
            // é o escolhido; o que recusa é desligado e o seguinte entra.
            using var col = MFTEnumEx(MFT_CATEGORY_VIDEO_ENCODER, MFT_ENUM_FLAG_HARDWARE |
                                      MFT_ENUM_FLAG_ASYNCMFT | MFT_ENUM_FLAG_SORTANDFILTER,
                                      null, saida);
            foreach (var at in col)
            {
                using (at)
                {
                    string nome = NomeDe(at);
                    IMFTransform? mfT = null;
                    try
                    {
                        mfT = at.ActivateObject<IMFTransform>();
                        var codec = new CodificadorMf(dispositivo, s, mfT, nome, true, garantirCor709, registro);
                        registro?.Invoke($"codificador escolhido=\"{nome}\" hardware=True");
                        return codec;
                    }
                    catch (Exception e)
                    {
                        // A refused candidate is shut down and its transform released before the
                        // next one is tried; an error from ShutdownObject is ignored.
                        registro?.Invoke($"codificador hardware \"{nome}\" recusado {e.GetType().Name}: {e.Message}; seguindo");
                        try { 
                            at.ShutdownObject(); 
                        }
                        catch (SharpGenException) { 
                        }
                        mfT?.Dispose();
                    }
                }
            }
        }
        // Software fallback: the first synchronous encoder is used as is, and if its constructor
        // throws, the exception reaches the caller.
        using var cols = MFTEnumEx(MFT_CATEGORY_VIDEO_ENCODER, MFT_ENUM_FLAG_SYNCMFT |
                                   MFT_ENUM_FLAG_SORTANDFILTER, null, saida);
        foreach (var at in cols)
        {
            using (at)
            {
                string nome = NomeDe(at);
                IMFTransform mfT = at.ActivateObject<IMFTransform>();
                var codec = new CodificadorMf(dispositivo, s, mfT, nome, false, garantirCor709,registro);
                registro?.Invoke($"codificador escolhido=\"{nome}\" hardware=False");
                return codec;
            }
        }
        // Reached only when no candidate constructed successfully.
        throw new NotSupportedException("nenhum codificador H.264 da Media Foundation");
    }

    private void Configurar()
    {
        int larg = Settings.Width, alt = Settings.Height;
        int fps = Settings.Fps, kbps = Settings.BitrateKbps;
        using (var at = _mft.Attributes)
        {
            // Failures here are only logged; the encoder goes on without the attribute.
            var hr = at.Set(MF_LOW_LATENCY, 1u);
            _registro?.Invoke("codificador MF_LOW_LATENCY=" + (hr.Success ? "ok" : $"hr=0x{hr.Code:X8}"));
        }
        if (_api is not null)
        {
            int hrLow = _api.SetBool(CodecApi.AVLowLatencyMode, true);
            Ajustar(CodecApi.AVEncMPVDefaultBPictureCount, 0, "AVEncMPVDefaultBPictureCount");
            // Mode 0 is labelled CBR; each Ajustar logs only failures and does not stop
            // configuration.
            Ajustar(CodecApi.AVEncCommonRateControlMode, 0, "AVEncCommonRateControlMode"); // CBR
            Ajustar(CodecApi.AVEncCommonMeanBitRate, (uint)(kbps * 1000), "AVEncCommonMeanBitRate");
            // Buffer size is one and a half frames' worth of bits; for example, 8000 kbps at 60
            // fps gives 8,000,000 * 3 / 2 / 60 = 200,000.
            Ajustar(CodecApi.AVEncCommonBufferSize, (uint)(kbps * 1000L * 3 / 2 / fps), "AVEncCommonBufferSize");
            // GOP: o maior que o MFT aceitar; os IDRs vêm sob pedido (AVEncVideoForceKeyFrame).
            uint gop = uint.MaxValue;
            int hrGop = _api.SetUInt(CodecApi.AVEncMPVGOPSize, gop);
            // Tries uint.MaxValue first, then 0x7FFFFFFF, then 65535, and stops at the first value
            // the transform accepts (hr 0); if all fail, hrGop keeps the last error, which is
            // logged below.
            foreach (uint cand in new uint[] { 0x7FFFFFFF, 65535 })
            {
                if (hrGop == 0)
                    break;
                gop = cand;
                hrGop = _api.SetUInt(CodecApi.AVEncMPVGOPSize, gop);
            }
            Ajustar(CodecApi.AVEncCommonQualityVsSpeed, 0, "AVEncCommonQualityVsSpeed");
            // Uma só referência: o quadro anterior.
            Ajustar(CodecApi.AVEncVideoMaxNumRefFrame, 1, "AVEncVideoMaxNumRefFrame");
            // Reads the values back, because what the transform keeps can differ from what was
            // requested.
            _registro?.Invoke($"codecapi AVLowLatencyMode hr=0x{hrLow:X8} lido=" +
                $"{_api.Valor(CodecApi.AVLowLatencyMode)} B={_api.Valor(CodecApi.AVEncMPVDefaultBPictureCount)} " +
                $"gop={_api.Valor(CodecApi.AVEncMPVGOPSize)} hr_gop=0x{hrGop:X8} " +
                $"kbps={_api.Valor(CodecApi.AVEncCommonMeanBitRate)} buffer={_api.Valor(CodecApi.AVEncCommonBufferSize)}");
        }
        else
        {
            // sem ICodecAPI: sem AVLowLatencyMode nem IDR sob pedido
            _registro?.Invoke("codificador sem ICodecAPI: sem baixa latência garantida nem IDR sob pedido");
        }
        using (var mt = MFCreateMediaType())
        {
            mt.Set(MediaTypeAttributeKeys.MajorType, MFMediaType_Video);
            mt.Set(MediaTypeAttributeKeys.Subtype, MFVideoFormat_H264);
            mt.Set(MediaTypeAttributeKeys.AvgBitrate, (uint)(kbps * 1000));
            // Width goes in the high 32 bits and height in the low; 1920x1080 becomes (1920 << 32)
            // | 1080.
            mt.Set(MediaTypeAttributeKeys.FrameSize, ((ulong)larg << 32) | (uint)alt);
            // Frame rate as numerator fps over denominator 1.
            mt.Set(MediaTypeAttributeKeys.FrameRate, ((ulong)fps << 32) | 1UL);
            mt.Set(MediaTypeAttributeKeys.PixelAspectRatio, (1UL << 32) | 1UL);
            // Quadros progressivos.
            mt.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)MFVideoInterlaceMode.Progressive);
            // Perfil High (100) do H.264
            mt.Set(MediaTypeAttributeKeys.Mpeg2Profile, 100u);
            // Matriz BT.709 (1) e alcance limitado 16-235 (2).
            mt.Set(MediaTypeAttributeKeys.YuvMatrix, (uint)1);
            mt.Set(MediaTypeAttributeKeys.VideoNominalRange, 2u);
            // Primárias BT.709 (2) e transferência BT.709 (5).
            mt.Set(MediaTypeAttributeKeys.VideoPrimaries, 2u);
            mt.Set(MediaTypeAttributeKeys.TransferFunction, 5u);
            // The output type is set before the input type.
            _mft.SetOutputType(0, mt, 0);
        }
        // A entrada é NV12 sem padding: as linhas do quadro fonte são empacotadas.
        using (var mt = MFCreateMediaType())
        {
            mt.Set(MediaTypeAttributeKeys.MajorType, MFMediaType_Video);
            mt.Set(MediaTypeAttributeKeys.Subtype, MFVideoFormat_NV12);
            mt.Set(MediaTypeAttributeKeys.FrameSize, ((ulong)larg << 32) | (uint)alt);
            mt.Set(MediaTypeAttributeKeys.FrameRate, ((ulong)fps << 32) | 1UL);
            mt.Set(MediaTypeAttributeKeys.PixelAspectRatio, (1UL << 32) | 1UL);
            mt.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)MFVideoInterlaceMode.Progressive);
            // A stride equal to the width in bytes matches the packed NV12 that the software
            // fillers write.
            mt.Set(MediaTypeAttributeKeys.DefaultStride, (uint)larg);
            mt.Set(MediaTypeAttributeKeys.YuvMatrix, 1u);
            mt.Set(MediaTypeAttributeKeys.VideoNominalRange, 2u);
            _mft.SetInputType(0, mt, 0);
        }
        // The level that was actually negotiated is read back only for the log.
        using (var mt = _mft.GetOutputCurrentType(0))
        {
            uint nivel = mt.GetUInt32(MediaTypeAttributeKeys.Mpeg2Level, out uint n).Success ? n : 0;
            uint perfil = mt.GetUInt32(MediaTypeAttributeKeys.Mpeg2Profile, out uint p).Success ? p : 0;
            _registro?.Invoke($"codificador \"{Name}\" hardware={IsHardware} perfil={perfil} nivel={nivel} {larg}x{alt}@{fps} kbps={kbps}");
        }
        // Stream info can be read only once both types are set; it decides who allocates output
        // and how large it is.
        LerSaida();
    }

    private void LerSaida()
    {
        var info = _mft.GetOutputStreamInfo(0);
        _eleAloca = (info.Flags & (MFT_OUTPUT_STREAM_PROVIDES_SAMPLES | MFT_OUTPUT_STREAM_CAN_PROVIDE_SAMPLES)) != 0;
        // The output buffer is at least the raw NV12 frame size; 1920x1080 gives 1920 * 1080 * 3 /
        // 2 = 3,110,400 bytes even if the transform reports less.
        _tamanhoSaida = Math.Max(info.Size, Settings.Width * Settings.Height * 3 / 2);
        // A sample left over from a previous format is dropped so that the next UmaSaida allocates
        // one of the new size.
        _saida?.Dispose();
        _saida = null;
    }

    /// <summary>
    /// Callers reach this only when _api is not null.
    /// </summary>
    private void Ajustar(Guid guid, uint valor, string nome)
    {
        int hr = _api!.SetUInt(guid, valor);
        if (hr != 0)
            _registro?.Invoke($"codecapi {nome}={valor} hr=0x{hr:X8}");
    }

    public void ForceIdr() => _forcarIdr = true;

    /// <summary>
    /// The request is cleared even without ICodecAPI, so a forced IDR is then simply dropped rather
    /// than kept pending.
    /// </summary>
    private void AplicarIdr()
    {
        if (!_forcarIdr)
            return;
        _forcarIdr = false;
        if (_api is null)
            return;
        int hr = _api.SetUInt(CodecApi.AVEncVideoForceKeyFrame, 1);
        if (hr != 0)
            _registro?.Invoke($"codecapi AVEncVideoForceKeyFrame hr=0x{hr:X8}");
    }

    public bool Encode(in GpuFrame nv12, bool refresh)
    {
        if (_fim)
            return false;
        // The encoder is fixed to its configured size; any other frame size throws instead of
        // being scaled.
        if (nv12.Width != Settings.Width || nv12.Height != Settings.Height)
            throw new ArgumentException($"quadro {nv12.Width}x{nv12.Height} num codificador {Settings.Width}x{Settings.Height}");
        if (!IsHardware)
            return EntrarSoftwareDeTextura(in nv12, refresh);
        return EntrarHardware(in nv12, refresh);
    }

    bool IVideoEncoder.Encode(in GpuFrame nv12, bool refresh) => Encode(in nv12, refresh);

    /// <summary>
    /// Software com quadro de GPU: a textura é copiada para a textura de staging, mapeada
    /// e copiada plano a plano para o buffer do codificador.
    /// </summary>
    private bool EntrarSoftwareDeTextura(in GpuFrame nv12, bool refresh)
    {
        int larg = Settings.Width, alt = Settings.Height;
        long t0 = Stopwatch.GetTimestamp();
        var ctx = _ctx;
        // The staging texture is created once on first use, at the configured size, and is
        // readable by the CPU.
        _staging ??= _dev.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)larg,
            Height = (uint)alt,
            MipLevels = 1,
            ArraySize = 1,
            Format = Vortice.DXGI.Format.NV12,
            SampleDescription = new(1, 0),
            Usage = Vortice.Direct3D11.ResourceUsage.Staging,
            CPUAccessFlags = Vortice.Direct3D11.CpuAccessFlags.Read
        });
        nint entrada = nv12.Texture;
        // The wrapper releases one reference when disposed, so one is added first to leave the
        // caller's reference untouched.
        Marshal.AddRef(entrada);
        using (var tex = new ID3D11Texture2D(entrada))
            ctx.CopyResource(_staging, tex);
        // A Read map of a staging texture waits until the preceding GPU copy has finished, so the
        // data read below is complete.
        var m = ctx.Map(_staging, 0, Vortice.Direct3D11.MapMode.Read);
        // garante a destrava mesmo se o preencher (ou o EntrarSoftware) lançar: um mapa
        // órfão quebra as próximas chamadas ao contexto
        try
        {
            nint src = m.DataPointer;
            int pitch = (int)m.RowPitch;
            // Cópia plano a plano: Y e depois UV, cada um com o seu passo.
            return EntrarSoftware((dst, passo) =>
            {
                // Y plane: alt rows of larg bytes, read at the texture's row pitch and written at
                // the buffer's stride.
                MFCopyImage(dst, passo, src, pitch, (uint)larg, (uint)alt);
                // UV plane: starts after alt rows on both sides and has alt / 2 rows of larg
                // bytes; for 1080 rows the source starts at pitch * 1080 and the destination at
                // passo * 1080.
                MFCopyImage(dst + (nint)passo * alt, passo, src + (nint)pitch * alt, pitch,
                    (uint)larg, (uint)(alt / 2));
            }, nv12.TCapNs, refresh, t0);
        }
        finally
        {
            ctx.Unmap(_staging, 0);
        }
    }

    /// <summary>
    /// Quadro já em NV12 na RAM: o mesmo caminho de software, com o preencher a escrever
    /// o quadro no buffer do codificador.
    /// </summary>
    public bool EncodeFromMemory(Action<nint, int> preencher, long tCapNs, bool refresh)
    {
        if (_fim)
            return false;
        if (IsHardware)
            throw new InvalidOperationException("o codificador de hardware só recebe texturas");
        return EntrarSoftware(preencher, tCapNs, refresh, Stopwatch.GetTimestamp());
    }

    /// <summary>
    /// Builds a fresh sample and memory buffer of width * height * 3 / 2 bytes for every frame,
    /// lets preencher write into it with the width as stride, then submits it and drains all
    /// available output while still holding the lock.
    /// </summary>
    private bool EntrarSoftware(Action<nint, int> preencher, long tCapNs, bool refresh, long t0)
    {
        int larg = Settings.Width, alt = Settings.Height;
        int tamanho = larg * alt * 3 / 2;
        lock (_trava)
        {
            AplicarIdr();
            using var amostra = MFCreateSample();
            using var buffer = MFCreateMemoryBuffer(tamanho);
            // The filler receives the locked pointer; the finally unlocks the buffer even if it
            // throws, and in that case the exception leaves this method.
            buffer.Lock(out nint dados, out _, out _);
            try
            {
                preencher(dados, larg);
            }
            finally
            {
                buffer.Unlock();
            }
            buffer.CurrentLength = tamanho;
            amostra.AddBuffer(buffer);
            long tempoDaAmostra = Marcar(amostra, tCapNs, refresh);
            long dentro = Stopwatch.GetTimestamp();
            // TMap covers the time from t0 up to submission, so on the texture path it includes
            // the GPU copy and map.
            TMap.Add(Stopwatch.GetElapsedTime(t0, dentro).TotalMilliseconds);
            try
            {
                _mft.ProcessInput(0, amostra, 0);
            }
            catch (SharpGenException e) when (e.ResultCode.Code == MF_E_NOTACCEPTING)
            {
                _porTempo.Remove(tempoDaAmostra);
                Drenar();
                return false;
            }
            catch (SharpGenException e)
            {
                _porTempo.Remove(tempoDaAmostra);
                Falhar($"ProcessInput hr=0x{e.ResultCode.Code:X8}");
                return false;
            }
            Drenar();
            // TCod runs from submission until draining ends, so it includes publishing the output.
            TCod.Add(Stopwatch.GetElapsedTime(dentro).TotalMilliseconds);
            return true;
        }
    }

    /// <summary>
    /// Stamps the sample and records its timing under the sample time; two captures in the same 100
    /// ns share a key, and the later one overwrites the earlier.
    /// </summary>
    private long Marcar(IMFSample amostra, long tCapNs, bool refresh)
    {
        // o tempo da amostra é em unidades de 100 ns e o da captura em ns
        long tempoDaAmostra = tCapNs / 100;
        amostra.SampleTime = tempoDaAmostra;
        // Duration in 100 ns units; 60 fps gives 10,000,000 / 60 = 166,666, and an fps of zero or
        // less is treated as 1.
        amostra.SampleDuration = 10_000_000 / Math.Max(1, Settings.Fps);
        _porTempo[tempoDaAmostra] = (tCapNs, refresh, Stopwatch.GetTimestamp());
        // Entries whose output never arrives are trimmed: at 65 entries, the 33 smallest sample
        // times are removed, leaving 32.
        if (_porTempo.Count > 64)
            foreach (long velha in _porTempo.Keys.Order().Take(_porTempo.Count - 32).ToList())
                _porTempo.Remove(velha);
        return tempoDaAmostra;
    }

    private bool EntrarHardware(in GpuFrame nv12, bool refresh)
    {
        lock (_trava)
        {
            // With no credit or with MaxEmVoo frames in flight, the frame is refused without
            // error; credits are read with Volatile because the event thread changes them outside
            // the lock.
            if (Volatile.Read(ref _creditos) <= 0 || _emVoo >= MaxEmVoo)
                return false;
            AplicarIdr();
            nint origem = nv12.Texture;
            // Uma referência nova para o invólucro da textura: o using a solta.
            Marshal.AddRef(origem);
            using var tex = new ID3D11Texture2D(origem);
            // Wraps subresource 0 of the texture in a DXGI surface buffer, not flipped bottom-up.
            using var buffer = MFCreateDXGISurfaceBuffer(typeof(ID3D11Texture2D).GUID, tex, 0, false);
            using (var buffer2D = buffer.QueryInterfaceOrNull<IMF2DBuffer>())
            {
                // When the 2D interface is available, the buffer's current length is set to its
                // contiguous length.
                if (buffer2D is not null)
                    buffer.CurrentLength = buffer2D.ContiguousLength;
            }
            using (var amostra = MFCreateSample())
            {
                amostra.AddBuffer(buffer);
                long tempoDaAmostra = Marcar(amostra, nv12.TCapNs, refresh);
                try
                {
                    _mft.ProcessInput(0, amostra, 0);
                }
                catch (SharpGenException e)
                {
                    _porTempo.Remove(tempoDaAmostra);
                    // NOT_ACCEPTING only refuses the frame; any other HRESULT also raises Failed.
                    if (e.ResultCode.Code == MF_E_NOTACCEPTING)
                        return false;
                    Falhar($"ProcessInput hr=0x{e.ResultCode.Code:X8}");
                    return false;
                }
                // The credit and in-flight count change only after the transform has accepted the
                // sample.
                Interlocked.Decrement(ref _creditos);
                _emVoo++;
                return true;
            }
        }
    }

    /// <summary>
    /// Runs on the background thread: it blocks on each event, turns NEED_INPUT into a credit and
    /// HAVE_OUTPUT into one output pull, and ignores other event types.
    /// </summary>
    private void LacoDeEventos()
    {
        while (!_fim)
        {
            IMFMediaEvent ev;
            try
            {
                ev = _eventos!.GetEvent(0);
            }
            catch (SharpGenException e)
            {
                // When DisposeAsync shuts the transform down, the blocked GetEvent fails; with
                // _fim set or MF_E_SHUTDOWN, the loop ends without reporting a failure.
                if (!_fim && e.ResultCode.Code != MF_E_SHUTDOWN)
                    Falhar($"GetEvent hr=0x{e.ResultCode.Code:X8}");
                return;
            }
            using (ev)
            {
                var tipo = ev.EventType;
                // A failed event status raises Failed and ends the thread, so no further credits
                // or output arrive.
                if (ev.Status.Failure)
                {
                    Falhar($"evento {tipo} hr=0x{ev.Status.Code:X8}");
                    return;
                }
                if (tipo == MediaEventTypes.TransformNeedInput)
                {
                    Interlocked.Increment(ref _creditos);
                    continue;
                }
                if (tipo == MediaEventTypes.TransformHaveOutput)
                {
                    lock (_trava)
                    {
                        // The count is kept from going below zero.
                        if (_emVoo > 0)
                            _emVoo--;
                        UmaSaida();
                    }
                }
            }
        }
    }

    private void Drenar()
    {
        while (UmaSaida())
        {
        }
    }

    /// <summary>Drena uma saída. No assíncrono o chamador é o laço dos eventos.</summary>
    private bool UmaSaida()
    {
        // When this object supplies the sample, one sample with one buffer is created and reused
        // for every output.
        if (!_eleAloca && _saida is null)
        {
            _saida = MFCreateSample();
            using var alvo = MFCreateMemoryBuffer(_tamanhoSaida);
            _saida.AddBuffer(alvo);
        }
        var dado = new OutputDataBuffer
        {
            StreamID = 0,
            Sample = _eleAloca ? null : _saida
        };
        var hr = _mft.ProcessOutput(ProcessOutputFlags.None, 1, ref dado, out _);
        if (hr.Code == MF_E_TRANSFORM_NEED_MORE_INPUT)
            return false;
        // On a format change, the first available output type is taken, stream info is read again,
        // and true lets Drenar try again with the new buffer.
        if (hr.Code == MF_E_TRANSFORM_STREAM_CHANGE)
        {
            _registro?.Invoke("codificador STREAM_CHANGE");
            using (var mt = _mft.GetOutputAvailableType(0, 0))
                _mft.SetOutputType(0, mt, 0);
            LerSaida();
            return true;
        }
        if (hr.Failure)
        {
            Falhar($"ProcessOutput hr=0x{hr.Code:X8}");
            return false;
        }
        var s = dado.Sample;
        // Any events collection returned with the output is released right away.
        dado.Events?.Dispose();
        if (s is null)
            return false;
        try
        {
            Publicar(s);
        }
        finally
        {
            // a amostra própria volta vazia; a que o MFT alocou é solta
            if (_eleAloca)
                s.Dispose();
            else
                using (var buffer = s.GetBufferByIndex(0))
                    buffer.CurrentLength = 0;
        }
        return true;
    }

    /// <summary>
    /// Turns one encoded sample into an EncodedAccessUnit, joining it with the timing recorded when
    /// the frame went in.
    /// </summary>
    private void Publicar(IMFSample s)
    {
        // o instante em que o codificador emitiu a unidade
        long tSaida = Relogio.AgoraNs();
        long tempoDaAmostra = s.SampleTime;
        (long TCap, bool Refresh, long TDentro) reg = _porTempo.Remove(tempoDaAmostra, out var achou) ? achou : (0, false, 0);
        // Software encode time is measured in EntrarSoftware instead; here a zero submission time
        // means no entry was found.
        if (IsHardware && reg.TDentro != 0)
            // no hardware o tempo de codificação vai da entrada até a saída
            TCod.Add(Stopwatch.GetElapsedTime(reg.TDentro).TotalMilliseconds);
        byte[] bytes;
        using (var cont = s.ConvertToContiguousBuffer())
        {
            cont.Lock(out nint ptr, out _, out int comprimento);
            try
            {
                bytes = new byte[comprimento];
                Marshal.Copy(ptr, bytes, 0, comprimento);
            }
            finally
            {
                cont.Unlock();
            }
        }
        // Split is given the previous SPS/PPS, and any new config it returns replaces the stored
        // one.
        var au = AnnexB.Separar(bytes, _config, _garantirCor709);
        if (au.Config is not null)
            _config = au.Config;
        // Registra uma vez cada ação de correção do SPS, com a análise antes e depois.
        if (au.AcaoSps is not null && au.AcaoSps != _ultimaAcaoSps)
        {
            _ultimaAcaoSps = au.AcaoSps;
            var orig = au.AnaliseSps;
            // After a correction, the SPS (NAL type 7) in the new config is analysed again, so the
            // log shows the values before and after.
            var sps = au.Config is null ? null :
                CorrecaoSps.Analisar(AnnexB.Dividir(au.Config).First(n =>
                    AnnexB.TipoNal(n, false) == 7));
            _registro?.Invoke($"sps acao={au.AcaoSps} perfil={orig?.Perfil} nivel={orig?.Nivel} " +
                $"restricao_original={orig?.RestricaoPresente} reorder={orig?.Reorder} cor709_original={orig?.Cor709} " +
                $"depois_reorder={sps?.Reorder} depois_dpb={sps?.Dpb} depois_cor709={sps?.Cor709}");
        }
        // A keyframe without parameter sets cannot be decoded on its own, so it raises Failed and
        // is not published.
        if (au.Key && au.Config is null)
        {
            Falhar("KEY sem SPS/PPS");
            return;
        }
        // Units with an empty body are dropped without notice.
        if (au.Corpo.Length == 0)
            return;
        // The config travels only with keyframes.
        Encoded?.Invoke(new EncodedAccessUnit(au.Corpo, au.Key, reg.Refresh,
            reg.TCap, tSaida, au.Key ? au.Config : null));
    }

    private void Falhar(string texto)
    {
        _registro?.Invoke("codificador falhou " + texto);
        Failed?.Invoke(texto);
    }

    /// <summary>
    /// Only the first call does any work; _fim is set before anything else so that new input is
    /// refused and the event loop stops.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        if (_fim)
            return ValueTask.CompletedTask;
        _fim = true;
        // The end-of-stream messages are sent under the lock so they cannot interleave with an
        // input or output call; errors from them are ignored.
        lock (_trava)
        {
            try
            {
                _mft.ProcessMessage(TMessageType.MessageNotifyEndOfStream, 0);
            }
            catch (SharpGenException)
            {
            }
            try
            {
                _mft.ProcessMessage(TMessageType.MessageNotifyEndStreaming, 0);
            }
            catch (SharpGenException)
            {
            }
        }
        if (_eventos is not null)
        {
            // Shutting the transform down unblocks the GetEvent the thread is waiting on; the
            // thread is then joined with a 2000 ms limit before the event generator is released.
            using (var sh = _mft.QueryInterfaceOrNull<IMFShutdown>())
                try { sh?.Shutdown(); } catch (SharpGenException) { }
            EsperaDeThread.Juntar(_threadEventos!, 2000);
            _eventos.Dispose();
        }
        _saida?.Dispose();
        _staging?.Dispose();
        // Released after the thread has been joined, with the transform released before the device
        // manager it was given.
        _api?.Dispose();
        _mft.Dispose();
        _gerente?.Dispose();
        return ValueTask.CompletedTask;
    }
}
