/*
 * Converts captured BGRA frames on the GPU into limited-range NV12 at a fixed, even stream size,
 * placing the source inside the Conteudo rectangle and filling the rest with black. The
 * constructor picks one path for the object's life: the D3D11 video processor when the device
 * exposes the video interfaces and Sondar confirms BGRA input and NV12 output, otherwise the CPU.
 * For each frame, AjustarFonte first rebuilds whatever depends on source size, rotation or texture
 * pointer. Then ParaTextura blits into a three-texture ring, or ParaMemoria converts a mapped
 * staging copy through ConverterCpu into a caller buffer. Only the method matching NaGpu may be
 * called; the other throws.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Obvevo.Core.Screen.Api;
using SharpGen.Runtime;
using Vortice;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace Obvevo.Screen.Video;

/// <summary>BGRA da captura na GPU para NV12 limitado no tamanho do fluxo.</summary>
public sealed class ConversorNv12 : IDisposable
{
    private const uint BindVideoEncoder = 0x200;
    /// <summary>
    /// Number of NV12 output textures cycled by ParaTextura, so a returned frame is overwritten
    /// three calls later.
    /// </summary>
    private const int AnelNv12 = 3;

    private readonly ID3D11Device _dev;
    private readonly ID3D11DeviceContext _ctx;
    private readonly Action<string>? _registro;

    private readonly ID3D11VideoDevice? _vdev;
    private readonly ID3D11VideoContext? _vctx;
    /// <summary>
    /// Slots in these two arrays share the ring index; textures and views are created lazily on
    /// first use of a slot.
    /// </summary>
    private readonly ID3D11Texture2D[] _nv12 = new ID3D11Texture2D[AnelNv12];
    private readonly ID3D11VideoProcessorOutputView[] _saidas = new ID3D11VideoProcessorOutputView[AnelNv12];
    /// <summary>
    /// Ring slot that the next ParaTextura call writes.
    /// </summary>
    private int _proximo;
    private ID3D11VideoProcessorEnumerator? _enum;
    private ID3D11VideoProcessor? _proc;
    private ID3D11VideoProcessorInputView? _entrada;
    private ID3D11Texture2D? _texEntrada;
    /// <summary>
    /// Raw pointer of the last capture texture, kept only to detect that the capture side handed
    /// over a different texture.
    /// </summary>
    private nint _ptrEntrada;
    /// <summary>
    /// Both start at 0, so the first frame always counts as a size change and triggers the full
    /// setup.
    /// </summary>
    private int _fonteW, _fonteH;
    private ModeRotation _rotacao = ModeRotation.Identity;

    private ID3D11Texture2D? _stagingBgra;
    /// <summary>
    /// Holds one BGRA source row (4 bytes per pixel) for the CPU path.
    /// </summary>
    private byte[] _linha = [];
    /// <summary>
    /// Whole NV12 frame for the CPU path; an empty array tells ParaMemoria to reallocate it and
    /// repaint the black bars.
    /// </summary>
    private byte[] _plano = [];

    /// <summary>
    /// Milliseconds spent per ParaTextura or ParaMemoria call, measured around the whole
    /// conversion.
    /// </summary>
    public Amostras TConversao { get; } = new();

    public ConversorNv12(ID3D11Device dispositivo, ID3D11DeviceContext contexto,
                         int larguraFluxo, int alturaFluxo, bool forcarCpu,
                         Action<string>? registro = null)
    {
        // NV12 halves chroma in both directions, so odd stream sizes cannot be represented.
        if ((larguraFluxo & 1) != 0 || (alturaFluxo & 1) != 0)
            throw new ArgumentException("NV12 pede largura e altura pares");
        _dev = dispositivo;
        _ctx = contexto;
        _registro = registro;
        Largura = larguraFluxo;
        Altura = alturaFluxo;
        Conteudo = new PixelRect(0, 0, larguraFluxo, alturaFluxo);

        // motivo stays null only while the GPU path is still possible; the first reason found wins
        // and decides the path.
        var motivo = forcarCpu ? "forçado" : null;
        if (motivo is null)
        {
            _vdev = dispositivo.QueryInterfaceOrNull<ID3D11VideoDevice>();
            _vctx = contexto.QueryInterfaceOrNull<ID3D11VideoContext>();
            if (_vdev is null || _vctx is null) motivo = "sem ID3D11VideoDevice";
        }
        // Reached with motivo null only when both video interfaces were obtained, which is why
        // Sondar can dereference them.
        motivo ??= Sondar();

        NaGpu = motivo is null;
        Caminho = NaGpu ? "gpu-videoprocessor" : "cpu";
        _registro?.Invoke($"conversao fluxo={Largura}x{Altura} caminho={Caminho}" +
                          (motivo is null ? "" : $" motivo=\"{motivo}\""));
    }

    /// <summary>Onde a janela transmite acaba dentro do limite: encolher por caber é normal.</summary>
    public PixelRect Conteudo { get; private set; }
    /// <summary>
    /// Raised from AjustarFonte only when the new rectangle differs from the previous one, not on
    /// every source change.
    /// </summary>
    public event Action<PixelRect>? ConteudoMudou;

    public int Largura { get; }
    public int Altura { get; }
    public string Caminho { get; }

    /// <summary>false quando o tubo todo da conversão ficou na CPU.</summary>
    public bool NaGpu { get; }

    /// <summary>
    /// Returns null when the GPU path is usable, otherwise a reason for the log; COM failures
    /// become a reason instead of an exception, so construction falls back to the CPU rather than
    /// failing.
    /// </summary>
    private string? Sondar()
    {
        try
        {
            // A resolução de entrada ainda não é conhecida: serve qualquer uma.
            using var en = _vdev!.CreateVideoProcessorEnumerator(Descricao(1920, 1080));
            var noBgra = en.CheckVideoProcessorFormat(Format.B8G8R8A8_UNorm);
            var noNv12 = en.CheckVideoProcessorFormat(Format.NV12);
            var caps = en.VideoProcessorCaps;
            _registro?.Invoke($"video CheckVideoProcessorFormat B8G8R8A8_UNorm={noBgra} NV12={noNv12} " +
                              $"feature={caps.FeatureCaps} entradas={caps.MaxInputStreams}");
            if (!noBgra.HasFlag(VideoProcessorFormatSupport.Input)) return "BGRA não é entrada do Video Processor";
            if (!noNv12.HasFlag(VideoProcessorFormatSupport.Output)) return "NV12 não é saída do Video Processor";
            return null;
        }
        catch (SharpGenException e)
        {
            return $"Video Processor falhou hr=0x{e.ResultCode.Code:X8}";
        }
    }

    /// <summary>
    /// Input size varies with the source, while the output is always the fixed stream size and the
    /// rate is fixed at 60/1.
    /// </summary>
    private VideoProcessorContentDescription Descricao(int w, int h) => new()
    {
        InputFrameFormat = VideoFrameFormat.Progressive,
        InputFrameRate = new Rational(60, 1),
        InputWidth = (uint)w,
        InputHeight = (uint)h,
        OutputFrameRate = new Rational(60, 1),
        OutputWidth = (uint)Largura,
        OutputHeight = (uint)Altura,
        Usage = VideoUsage.OptimalSpeed
    };

    /// <summary>
    /// A 90 or 270 degree rotation swaps axes, e.g. a 1080x1920 capture rotated 90 fits as
    /// 1920x1080.
    /// </summary>
    private static (int Largura, int Altura) Logico(int w, int h, ModeRotation r) =>
        r is ModeRotation.Rotate90 or ModeRotation.Rotate270 ? (h, w) : (w, h);

    /// <summary>A textura de captura pode ser recriada sem aviso: o tamanho, a
    /// rotação e o ponteiro da textura são conferidos a cada quadro e a fonte é
    /// refeita aqui.</summary>
    private void AjustarFonte(in GpuFrame bgra, ModeRotation rotacao)
    {
        // Fast path for the common case where nothing about the capture changed since the last
        // frame.
        if (bgra.Width == _fonteW && bgra.Height == _fonteH && rotacao == _rotacao
            && bgra.Texture == _ptrEntrada)
            return;
        // A pointer-only change is not a size change: the fit and the CPU staging texture stay
        // valid.
        var tamanhoMudou = bgra.Width != _fonteW || bgra.Height != _fonteH
                           || rotacao != _rotacao;
        _fonteW = bgra.Width;
        _fonteH = bgra.Height;
        _rotacao = rotacao;
        _ptrEntrada = bgra.Texture;
        if (tamanhoMudou)
        {
            var (lw, lh) = Logico(_fonteW, _fonteH, rotacao);
            var antes = Conteudo;
            Conteudo = PerfilDeVideo.Encaixe(lw, lh, Largura, Altura);
            _registro?.Invoke($"conversao fonte={_fonteW}x{_fonteH} rotacao={rotacao} " +
                              $"conteudo=({Conteudo.X},{Conteudo.Y},{Conteudo.Width}x{Conteudo.Height})");
            if (antes != Conteudo) ConteudoMudou?.Invoke(Conteudo);
        }
        // On the GPU even a pointer-only change rebuilds the input view; the CPU path copies from
        // the current texture every frame, so it only cares about size.
        if (NaGpu)
            RecriarProcessador(bgra, tamanhoMudou);
        else if (tamanhoMudou)
        {
            _stagingBgra?.Dispose();
            _stagingBgra = _dev.CreateTexture2D(new Texture2DDescription
            {
                Width = (uint)_fonteW,
                Height = (uint)_fonteH,
                MipLevels = 1,
                ArraySize = 1,
                Format = Format.B8G8R8A8_UNorm,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Staging,
                CPUAccessFlags = CpuAccessFlags.Read
            });
            // _plano is emptied here so ParaMemoria refills the bars, since Conteudo may have
            // moved.
            _linha = new byte[_fonteW * 4];
            _plano = [];
        }
    }

    private void RecriarProcessador(in GpuFrame bgra, bool tamanhoMudou)
    {
        // The input view is bound to the previous texture, so it is released before that texture's
        // wrapper.
        _entrada?.Dispose();
        _entrada = null;
        _texEntrada?.Dispose();
        // Disposing the wrapper releases one reference, so this AddRef keeps the capture side's
        // own reference intact.
        Marshal.AddRef(bgra.Texture);
        _texEntrada = new ID3D11Texture2D(bgra.Texture);
        // The enumerator is described with the source size, so a new size needs a new enumerator,
        // processor and output views.
        if (tamanhoMudou || _proc is null)
        {
            // Output views are tied to the old enumerator and are recreated lazily in ParaTextura;
            // the NV12 textures keep the stream size and survive.
            for (var i = 0; i < AnelNv12; i++)
            {
                _saidas[i]?.Dispose();
                _saidas[i] = null;
            }
            _proc?.Dispose();
            _enum?.Dispose();
            _enum = _vdev!.CreateVideoProcessorEnumerator(Descricao(_fonteW, _fonteH));
            _proc = _vdev.CreateVideoProcessor(_enum, 0);
            var c = _vctx!;
            c.VideoProcessorSetStreamFrameFormat(_proc, 0, VideoFrameFormat.Progressive);
            c.VideoProcessorSetStreamSourceRect(_proc, 0, true,
                new RawRect(0, 0, _fonteW, _fonteH));
            // O retângulo do conteúdo dentro da saída: o resto é a barra.
            c.VideoProcessorSetStreamDestRect(_proc, 0, true,
                new RawRect(Conteudo.X, Conteudo.Y,
                            Conteudo.X + Conteudo.Width, Conteudo.Y + Conteudo.Height));
            c.VideoProcessorSetOutputTargetRect(_proc, true,
                new RawRect(0, 0, Largura, Altura));
            // The background fills the output outside the destination rectangle; false means the
            // color is given as RGB.
            c.VideoProcessorSetOutputBackgroundColor(_proc, false,
                new VideoColor { Rgba = new VideoColorRgba { R = 0, G = 0, B = 0, A = 1 } });
            c.VideoProcessorSetStreamAutoProcessingMode(_proc, 0, false);
            // Rotation is only enabled for the three real rotations; Unspecified is treated like
            // Identity.
            c.VideoProcessorSetStreamRotation(_proc, 0,
                _rotacao is not (ModeRotation.Unspecified or ModeRotation.Identity),
                _rotacao switch
                {
                    ModeRotation.Rotate90 => VideoProcessorRotation.Rotation90,
                    ModeRotation.Rotate180 => VideoProcessorRotation.Rotation180,
                    ModeRotation.Rotate270 => VideoProcessorRotation.Rotation270,
                    _ => VideoProcessorRotation.Identity
                });
            // The input and output color-space descriptions differ only in Nominal_Range.
            c.VideoProcessorSetStreamColorSpace(_proc, 0, new VideoProcessorColorSpace
            {
                Usage = 0, RGB_Range = 0, YCbCr_Matrix = 1, Nominal_Range = 2
            });
            c.VideoProcessorSetOutputColorSpace(_proc, new VideoProcessorColorSpace
            {
                Usage = 0, RGB_Range = 0, YCbCr_Matrix = 1, Nominal_Range = 1
            });
        }
        // Recreated on every call because it references the current capture texture.
        _entrada = _vdev!.CreateVideoProcessorInputView(_texEntrada, _enum, new VideoProcessorInputViewDescription
        {
            FourCC = 0,
            ViewDimension = VideoProcessorInputViewDimension.Texture2D,
            Texture2D = new Texture2DVideoProcessorInputView { MipSlice = 0, ArraySlice = 0 }
        });
    }

    private ID3D11Texture2D CriarNv12()
    {
        var desc = new Texture2DDescription
        {
            Width = (uint)Largura,
            Height = (uint)Altura,
            MipLevels = 1,
            ArraySize = 1,
            Format = Format.NV12,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.RenderTarget | (BindFlags)BindVideoEncoder
        };
        // Sem suporte a VIDEO_ENCODER, a textura é criada só como RenderTarget.
        try
        {
            return _dev.CreateTexture2D(ref desc);
        }
        catch (SharpGenException)
        {
            // Retried once with only the render-target flag; a second failure propagates to the
            // caller.
            desc.BindFlags = BindFlags.RenderTarget;
            return _dev.CreateTexture2D(ref desc);
        }
    }

    public GpuFrame ParaTextura(in GpuFrame bgra, ModeRotation rotacao = ModeRotation.Identity)
    {
        if (!NaGpu) throw new InvalidOperationException("a conversão está na CPU");
        var t0 = Stopwatch.GetTimestamp();
        AjustarFonte(bgra, rotacao);
        // Slots go 0, 1, 2, 0, ...; the returned pointer is not given a new reference, so the
        // consumer must finish with it before the ring comes back to this slot.
        var i = _proximo;
        _proximo = (_proximo + 1) % AnelNv12;
        _nv12[i] ??= CriarNv12();
        // OutputView criado uma vez por alvo do anel.
        _saidas[i] ??= _vdev!.CreateVideoProcessorOutputView(_nv12[i],
            _enum!, new VideoProcessorOutputViewDescription
            {
                ViewDimension = VideoProcessorOutputViewDimension.Texture2D,
                Texture2D = new Texture2DVideoProcessorOutputView { MipSlice = 0 }
            });
        // Output frame index 0 and one enabled input stream; the processor writes the bars and the
        // scaled content in one pass.
        _vctx!.VideoProcessorBlt(_proc!, _saidas[i], 0, 1,
            new[] { new VideoProcessorStream { Enable = true, InputSurface = _entrada } });
        TConversao.Add(Stopwatch.GetElapsedTime(t0).TotalMilliseconds);
        // The capture timestamp is carried over unchanged so the encoder keeps the original
        // timing.
        return new GpuFrame(_nv12[i].NativePointer, Largura, Altura, bgra.TCapNs);
    }

    /// <summary>Caminho de CPU: copia o BGRA para uma textura de staging, mapeada
    /// para leitura, converte para NV12 BT.709 limitado e copia os planos para o
    /// destino, linha a linha, com o passo pedido.</summary>
    public void ParaMemoria(in GpuFrame bgra, nint destino, int passo)
    {
        if (NaGpu) throw new InvalidOperationException("a conversão está na GPU; use ParaTextura");
        var t0 = Stopwatch.GetTimestamp();
        // The CPU path ignores rotation: the source is always read unrotated.
        AjustarFonte(bgra, ModeRotation.Identity);
        // Same reference balancing as in RecriarProcessador, but the wrapper lives only for the
        // copy.
        Marshal.AddRef(bgra.Texture);
        using (var tex = new ID3D11Texture2D(bgra.Texture))
            _ctx.CopyResource(_stagingBgra!, tex);
        var (w, h) = (Largura, Altura);
        // This runs again whenever the source size changes, since Conteudo may move. Y is filled
        // with 16 and UV with 128 (limited black). ConverterCpu writes only inside Conteudo, so the
        // bars keep these values.
        if (_plano.Length != w * h * 3 / 2)
        {
            _plano = new byte[w * h * 3 / 2];
            Array.Fill(_plano, (byte)16, 0, w * h);       // Y: preto limitado
            Array.Fill(_plano, (byte)128, w * h, w * h / 2);
        }
        // The staging texture stays mapped only for the conversion; Unmap runs in finally even if
        // ConverterCpu throws.
        var mapped = _ctx.Map(_stagingBgra!, 0, MapMode.Read);
        try { ConverterCpu(mapped.DataPointer, (int)mapped.RowPitch); }
        finally { _ctx.Unmap(_stagingBgra!, 0); }
        // Rows are copied as one run: for h = 720 that is 1080 rows, so the destination's UV plane
        // must start exactly 720 * passo bytes after destino, and passo must be at least Largura.
        for (var y = 0; y < h * 3 / 2; y++)
            Marshal.Copy(_plano, y * w, destino + y * passo, w);
        TConversao.Add(Stopwatch.GetElapsedTime(t0).TotalMilliseconds);
    }

    /// <summary>BT.709 limitado em ponto fixo 8.8 e, nas linhas pares, U/V tirados
    /// do pixel par de cada bloco de 2x2. A fonte é amostrada pelo vizinho mais
    /// próximo para dentro do retângulo do conteúdo.</summary>
    private void ConverterCpu(nint src, int pitch)
    {
        // Only Conteudo is written, so _plano must already hold the black bars from ParaMemoria.
        int w = Largura, h = Altura;
        var conteudo = Conteudo;          // destino: onde o conteúdo cabe
        var (cw, ch) = (conteudo.Width, conteudo.Height);
        int fw = _fonteW, fh = _fonteH;   // tamanho da fonte
        var linha = _linha;
        var plano = _plano;
        // Caches which source row is in _linha; when upscaling, consecutive output rows reuse it
        // without another copy.
        var linhaAtual = -1;
        for (var y = 0; y < ch; y++)
        {
            // The long product avoids int overflow; e.g. fh = 1080, ch = 720 maps output rows 1
            // and 2 to source rows 1 and 3.
            var yFonte = (int)((long)y * fh / ch);
            if (yFonte != linhaAtual)
            {
                Marshal.Copy(src + yFonte * pitch, linha, 0, fw * 4);
                linhaAtual = yFonte;
            }
            var yDest = conteudo.Y + y;
            var restoY = yDest * w + conteudo.X;
            for (var x = 0; x < cw; x++)
            {
                var xFonte = (int)((long)x * fw / cw) * 4;
                int b = linha[xFonte], g = linha[xFonte + 1], r = linha[xFonte + 2];
                // Weights sum to 220, so white gives (220*255)>>8 + 16 = 235 and black gives 16,
                // the limited luma range.
                plano[restoY + x] = (byte)(((47 * r + 157 * g + 16 * b) >> 8) + 16);
            }
            // Chroma is written once per pair of content rows, from the even row of the pair.
            if ((y & 1) != 0) continue;
            // Each UV row holds w/2 interleaved U,V pairs, so it is w bytes long, and the
            // content's chroma starts at half its Y offset.
            var restoUv = w * h + (conteudo.Y / 2 + y / 2) * w + conteudo.X;
            for (var x = 0; x < cw; x += 2)
            {
                var xFonte = (int)((long)x * fw / cw) * 4;
                int b = linha[xFonte], g = linha[xFonte + 1], r = linha[xFonte + 2];
                // Pure blue gives (112*255)>>8 + 128 = 239 for U; the arithmetic shift floors
                // negatives, and Clamp keeps the byte cast in range.
                plano[restoUv + x] = (byte)Math.Clamp(((-26 * r - 87 * g + 112 * b) >> 8) + 128, 0, 255);
                plano[restoUv + x + 1] = (byte)Math.Clamp(((112 * r - 102 * g - 10 * b) >> 8) + 128, 0, 255);
            }
        }
    }

    public void Dispose()
    {
        // Views are released before the textures and processor they reference; the queried video
        // interfaces are released last.
        for (var i = 0; i < AnelNv12; i++)
        {
            _saidas[i]?.Dispose();
            _nv12[i]?.Dispose();
        }
        _entrada?.Dispose();
        _texEntrada?.Dispose();
        _proc?.Dispose();
        _enum?.Dispose();
        _stagingBgra?.Dispose();
        _vctx?.Dispose();
        _vdev?.Dispose();
    }
}
