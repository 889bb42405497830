using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using SharpGen.Runtime;
using Vortice.MediaFoundation;

namespace Obvevo.Mirror;

/// <summary>Decodificador de H.264 do Windows, via Media Foundation.
///
/// <para>O codec é do SO. Se o Windows não oferecer um MFT de H.264,
/// <see cref="H264Decoder"/> falha na construção com
/// <see cref="NotSupportedException"/>.</para>
///
/// <para>A entrada é um grupo de NAL em Annex B por quadro; a saída é NV12,
/// convertida para BGRA num buffer reciclado. <c>ProcessInput</c> recebe o
/// quadro e a saída é drenada até o MFT pedir mais entrada.</para>
///
/// <para>O MFStartup é feito uma única vez por processo.</para></summary>
[SupportedOSPlatform("windows")]
public sealed class H264Decoder : IDisposable
{
    /// <summary>
    /// HRESULTs compared against the ProcessOutput result code. NeedMoreInput ends a drain loop and
    /// StreamChange forces the output type to be renegotiated.
    /// </summary>
    private const int NeedMoreInput = unchecked((int)0xC00D6D72);  // MF_E_TRANSFORM_NEED_MORE_INPUT
    private const int StreamChange = unchecked((int)0xC00D6D61);   // MF_E_TRANSFORM_STREAM_CHANGE

    // MFT_ENUM_FLAG_SYNCMFT | MFT_ENUM_FLAG_LOCALMFT | MFT_ENUM_FLAG_SORTANDFILTER:
    // síncrono, local, ordenado e filtrado pelo tipo declarado.
    private const uint EnumSincrono = 0x51;

    // MFVideoInterlace_Progressive.
    private const uint Progressivo = 2;

    // MF_MT_DEFAULT_STRIDE: os bytes por linha do buffer de saída.
    private static readonly Guid DefaultStride = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");

    // CODECAPI_AVLowLatencyMode: o decodificador entrega cada quadro assim que
    // pode, sem reter quadros para reordenar. Se o MFT recusar, fica como está.
    private static readonly Guid LowLatency = new("9c27891a-ed7a-40e1-88e8-b22727a024ee");

    /// <summary>
    /// 0 until the first decoder in the process runs MFStartup, then 1 for the rest of the process.
    /// It is never reset.
    /// </summary>
    private static int _iniciado;

    private readonly Action<string>? _log;
    private readonly IMFTransform _mft;

    // Quando o MFT não aloca amostras próprias de saída, uma única amostra
    // nossa é reciclada quadro a quadro.
    private IMFSample? _saidaPropria;
    /// <summary>
    /// True when the MFT hands out its own output samples. Then Drenar passes a null sample and
    /// disposes each one it gets back.
    /// </summary>
    private bool _eleAloca;
    private int _tamanhoDaSaida;
    private bool _fechado;

    private int _stride;
    private byte[] _nv12 = [];
    private byte[] _bgra = [];

    /// <summary>log recebe a configuração do decodificador e a saída
    /// escolhida.</summary>
    public H264Decoder(Action<string>? log = null)
    {
        _log = log;
        Iniciar();
        _mft = Procurar() ?? throw new NotSupportedException(
            "o Windows não tem decodificador de H.264 registrado");

        // Low latency is requested before the input type is set. A refusal is only logged, and
        // construction goes on.
        using (var atributos = _mft.Attributes)
        {
            var r = atributos.Set(LowLatency, 1u);
            _log?.Invoke(r.Success
                ? "decodificador em modo de baixa latência"
                : $"baixa latência recusada ({r}) — o espelho vai atrasar");
        }

        using var entrada = MediaFactory.MFCreateMediaType();
        entrada.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
        entrada.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.H264);
        entrada.Set(MediaTypeAttributeKeys.InterlaceMode, Progressivo);
        // The output type is negotiated only after this, because the MFT offers output types based
        // on the input type.
        _mft.SetInputType(0, entrada, 0);

        EscolherSaida();

        // Início da vida útil do MFT: ele passa a aceitar entrada.
        _mft.ProcessMessage(TMessageType.MessageNotifyBeginStreaming, 0);
        _mft.ProcessMessage(TMessageType.MessageNotifyStartOfStream, 0);
    }

    public int Width { get; private set; }
    public int Height { get; private set; }

    /// <summary>O decodificador recusou a entrada ou falhou ao decodificar e
    /// precisa de um quadro IDR. Dispara na thread de <see cref="Alimentar"/>
    /// ou <see cref="Drain"/>.</summary>
    public event Action? KeyFrameNeeded;

    /// <param name="annexB">Grupo de NAL do quadro, em Annex B.</param>
    /// <param name="tempo90k">Carimbo na escala de 90 kHz do RTP.</param>
    /// <param name="aoQuadro">BGRA, 4 bytes por pixel, no backing reciclado —
    /// quem guarda uma referência tem o conteúdo sobrescrito no próximo quadro.</param>
    public void Alimentar(byte[] annexB, long tempo90k, Action<int, int, byte[]> aoQuadro)
    {
        // Empty input and calls after Dispose are ignored, so no sample and no KeyFrameNeeded are
        // produced.
        if (_fechado || annexB.Length == 0) return;

        using var amostra = MediaFactory.MFCreateSample();
        using (var bloco = MediaFactory.MFCreateMemoryBuffer(annexB.Length))
        {
            bloco.Lock(out nint destino, out _, out _);
            Marshal.Copy(annexB, 0, destino, annexB.Length);
            bloco.Unlock();
            // Lock/Unlock does not set the valid length, so without this line the MFT would see an
            // empty buffer.
            bloco.CurrentLength = annexB.Length;

            amostra.AddBuffer(bloco);
            // 90 kHz ticks to 100 ns units is a factor of 10,000,000 / 90,000 = 1000/9. For
            // example, 90000 (one second) becomes 10,000,000.
            amostra.SampleTime = tempo90k * 1000 / 9; // 90 kHz -> 100 ns
            try
            {
                _mft.ProcessInput(0, amostra, 0);
            }
            catch (SharpGenException falha)
            {
                // Entrada recusada: pede-se um IDR ao aparelho.
                _log?.Invoke($"entrada recusada pelo decodificador: {falha.ResultCode}");
                // A refused frame is dropped without draining, and the caller is expected to send
                // an IDR next.
                KeyFrameNeeded?.Invoke();
                return;
            }
        }
        // Output is drained after every accepted frame, so frames come out as soon as the MFT has
        // them.
        Drenar(aoQuadro);
    }

    /// <summary>Drena os quadros que o decodificador ainda retém.</summary>
    public void Drain(Action<int, int, byte[]> aoQuadro)
    {
        if (_fechado) return;
        // MessageCommandDrain makes the MFT release the frames it is holding. The loop below then
        // empties them until NeedMoreInput.
        _mft.ProcessMessage(TMessageType.MessageCommandDrain, 0);
        Drenar(aoQuadro);
    }

    private void Drenar(Action<int, int, byte[]> aoQuadro)
    {
        while (true)
        {
            var buffer = new OutputDataBuffer
            {
                StreamID = 0,
                Sample = _eleAloca ? null : Reservar(),
            };
            var r = _mft.ProcessOutput(
                ProcessOutputFlags.None, 1, ref buffer, out ProcessOutputStatus _);

            // O sinal normal de "já processei a entrada toda".
            if (r.Code == NeedMoreInput) return;

            if (r.Code == StreamChange)
            {
                // Resolução ou geometria mudaram: renegocia e segue drenando.
                EscolherSaida();
                // continue retries ProcessOutput with the new Width, Height, stride and allocation
                // mode. EscolherSaida throws if NV12 is no longer offered.
                continue;
            }
            if (r.Failure)
            {
                _log?.Invoke($"decodificação falhou: {r}");
                KeyFrameNeeded?.Invoke();
                return;
            }

            var amostra = buffer.Sample;
            if (amostra is null) return;

            Converter(amostra, aoQuadro);
            // Our own sample loses its buffer here. The next Reservar sees BufferCount 0 and
            // attaches a fresh block sized for the current geometry.
            if (_eleAloca) amostra.Dispose();
            else amostra.RemoveAllBuffers();
        }
    }

    /// <summary>NV12 do decodificador para BGRA no backing reciclado. O stride
    /// pode ser maior que a largura — ver <see cref="Nv12.ParaBgra"/>.</summary>
    private void Converter(IMFSample amostra, Action<int, int, byte[]> aoQuadro)
    {
        using var bloco = amostra.ConvertToContiguousBuffer();
        bloco.Lock(out nint origem, out _, out int total);
        try
        {
            // NV12 is a full Y plane plus a UV plane of half its height. At stride 1280 and height
            // 720 that is 1280*720*3/2 = 1,382,400 bytes.
            int minimo = (_stride > 0 ? _stride : Width) * Height * 3 / 2;
            if (total < minimo)
            {
                // Quadro menor que os planos Y e UV declarados: descartado.
                _log?.Invoke($"quadro curto: {total} bytes, esperava {minimo}");
                return;
            }
            // _nv12 only grows and is reused across frames. Bytes past total may still hold data
            // from an earlier, larger frame.
            if (_nv12.Length < total) _nv12 = new byte[total];
            Marshal.Copy(origem, _nv12, 0, total);
        }
        finally
        {
            bloco.Unlock();
        }

        // The BGRA buffer is reallocated only when the size changes. At 1280x720 it holds
        // 1280*720*4 = 3,686,400 bytes.
        int precisa = Width * Height * 4;
        if (_bgra.Length != precisa) _bgra = new byte[precisa];
        Nv12.ParaBgra(
            _nv12, _stride > 0 ? _stride : Width,
            Width, Height, _bgra);
        aoQuadro(Width, Height, _bgra);
    }

    private IMFSample Reservar()
    {
        _saidaPropria ??= MediaFactory.MFCreateSample();
        if (_saidaPropria.BufferCount == 0)
        {
            // Bloco alinhado a 16 bytes, do tamanho de um quadro NV12 inteiro.
            using var bloco = MediaFactory.MFCreateAlignedMemoryBuffer(_tamanhoDaSaida, 15);
            _saidaPropria.AddBuffer(bloco);
        }
        return _saidaPropria;
    }

    /// <summary>Negocia o tipo de saída: NV12 entre os tipos que o MFT oferece.
    /// Chamado na abertura e a cada StreamChange.</summary>
    private void EscolherSaida()
    {
        // Output types are scanned in the MFT's order and the first NV12 is taken. An index past
        // the end throws, which ends the search with NotSupportedException.
        for (int indice = 0; ; indice++)
        {
            IMFMediaType oferecido;
            try
            {
                oferecido = _mft.GetOutputAvailableType(0, indice);
            }
            catch (SharpGenException)
            {
                throw new NotSupportedException(
                    "o decodificador de H.264 não oferece NV12");
            }

            using (oferecido)
            {
                if (oferecido.GetGUID(MediaTypeAttributeKeys.Subtype) != VideoFormatGuids.NV12)
                    continue;

                _mft.SetOutputType(0, oferecido, 0);
            }
            break;
        }

        using var corrente = _mft.GetOutputCurrentType(0);
        ulong quadro = corrente.GetUInt64(MediaTypeAttributeKeys.FrameSize);
        // MF_MT_FRAME_SIZE packs width in the high 32 bits and height in the low 32. For example,
        // 1280x720 is 0x00000500_000002D0.
        Width = (int)(quadro >> 32);
        Height = (int)(quadro & 0xFFFFFFFF);

        // Sem o stride explícito no tipo de saída, as linhas são contíguas
        // (stride = largura).
        _stride = corrente.GetUInt32(DefaultStride, out uint stride).Success
            ? Math.Abs((int)stride)
            : Width;

        var saida = _mft.GetOutputStreamInfo(0);
        // MFT_OUTPUT_STREAM_PROVIDES_SAMPLES | MFT_OUTPUT_STREAM_CAN_PROVIDE_SAMPLES
        _eleAloca = (saida.Flags & (0x100 | 0x200)) != 0;
        // The block holds at least a full NV12 frame at the stride, even if the MFT reports a
        // smaller size.
        _tamanhoDaSaida = Math.Max(saida.Size, Math.Abs(_stride) * Height * 3 / 2);

        // The old sample is sized for the previous geometry, so it is discarded and rebuilt lazily
        // by Reservar.
        _saidaPropria?.Dispose();
        _saidaPropria = null;
        _log?.Invoke(
            $"saída do decodificador: {Width}x{Height}, stride {_stride}, " +
            $"{(_eleAloca ? "amostra dele" : $"amostra nossa de {_tamanhoDaSaida} bytes")}");
    }

    private static IMFTransform? Procurar()
    {
        var tipo = new RegisterTypeInfo
        {
            GuidMajorType = MediaTypeGuids.Video,
            GuidSubtype = VideoFormatGuids.H264,
        };
        using var ativos = MediaFactory.MFTEnumEx(
            TransformCategoryGuids.VideoDecoder, EnumSincrono, tipo, null);

        foreach (var ativo in ativos)
        using (ativo)
        {
            // O primeiro candidato que ativa é o escolhido.
            var mft = ativo.ActivateObject<IMFTransform>();
            if (mft is not null) return mft;
        }
        return null;
    }

    private static void Iniciar()
    {
        // Only the first caller in the process reaches MFStartup.
        if (Interlocked.Exchange(ref _iniciado, 1) == 1) return;
        MediaFactory.MFStartup(false).CheckError();
    }

    public void Dispose()
    {
        if (_fechado) return;
        _fechado = true;
        try
        {
            // Errors while flushing and ending streaming are swallowed, so the sample and the MFT
            // are always released.
            _mft.ProcessMessage(TMessageType.MessageCommandFlush, 0);
            _mft.ProcessMessage(TMessageType.MessageNotifyEndStreaming, 0);
        }
        catch (SharpGenException)
        {
        }
        _saidaPropria?.Dispose();
        _saidaPropria = null;
        _mft.Dispose();
    }
}
