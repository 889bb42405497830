/*
 * Draws a mouse-pointer shape into a Direct3D 11 texture and can undo it later. Criar compiles a
 * small HLSL shader pair at run time and builds the fixed pipeline states. DefinirAlvo binds the
 * destination texture, and DefinirForma uploads the shape's cover and optional invert images.
 * Desenhar first restores the previous spot, copies the pixels under the new rectangle into a
 * backup texture, then draws the cover pass and, if present, the invert pass. Apagar copies the
 * backup back. Context use in those two methods is wrapped in ID3D11Multithread Enter/Leave when
 * that interface is available.
 */
using System.Runtime.InteropServices;
using System.Text;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace Obvevo.Screen.Video;

public sealed unsafe class DesenhoDoPonteiro : IDisposable
{
    /// <summary>
    /// The vertex shader needs no vertex buffer: vertex ids 0 to 3 give uv (0,0), (1,0), (0,1),
    /// (1,1), and as a triangle strip they cover the whole viewport. The pixel shader samples the
    /// shape texture at that uv.
    /// </summary>
    internal const string Hlsl = @"struct Saida { float4 pos : SV_Position; float2 uv : TEXCOORD0; };
Saida vs(uint id : SV_VertexID)
{
    Saida s;
    s.uv = float2(id & 1, id >> 1);
    s.pos = float4(s.uv.x * 2 - 1, 1 - s.uv.y * 2, 0, 1);
    return s;
}
Texture2D<float4> forma : register(t0);
SamplerState ponto : register(s0);
float4 ps(Saida s) : SV_Target { return forma.Sample(ponto, s.uv); }";

    /// <summary>
    /// Bit flags for D3DCompile, passed together as its first flags argument.
    /// </summary>
    private const uint D3DCOMPILE_ENABLE_STRICTNESS = 1 << 11;
    private const uint D3DCOMPILE_OPTIMIZATION_LEVEL3 = 1 << 15;

    private readonly ID3D11Device _dev;
    private readonly ID3D11DeviceContext _ctx;
    /// <summary>
    /// Null when neither the context nor the device exposes ID3D11Multithread; the Enter/Leave
    /// calls are then skipped.
    /// </summary>
    private readonly ID3D11Multithread? _mt;
    private readonly ID3D11VertexShader _vs;
    private readonly ID3D11PixelShader _ps;
    private readonly ID3D11BlendState _misturar;
    private readonly ID3D11BlendState _inverter;
    private readonly ID3D11SamplerState _amostra;
    private readonly ID3D11RasterizerState _raster;

    private ID3D11Texture2D? _alvo;
    private ID3D11RenderTargetView? _rtv;
    /// <summary>
    /// Cached target size, compared with new calls so that the render target view is rebuilt only
    /// on a change.
    /// </summary>
    private int _alvoW, _alvoH;

    private ID3D11Texture2D? _texCobrir;
    private ID3D11Texture2D? _texInverter;
    private ID3D11ShaderResourceView? _srvCobrir;
    private ID3D11ShaderResourceView? _srvInverter;
    private int _formaW, _formaH;
    /// <summary>
    /// Set per shape; when false, the invert pass is skipped even if the invert texture still holds
    /// an older image.
    /// </summary>
    private bool _temInverter;

    /// <summary>
    /// Square backup texture for the pixels under the drawn pointer; _guardado holds the target
    /// rectangle last saved, and its default (Vazio) means there is nothing to restore.
    /// </summary>
    private ID3D11Texture2D? _embaixo;
    private int _embaixoLado;
    private RetanguloDoPonteiro _guardado;

    /// <summary>
    /// Returns an HRESULT; codigo and erros receive blob pointers that the caller must release.
    /// </summary>
    [DllImport("d3dcompiler_47.dll", EntryPoint = "D3DCompile", CallingConvention = CallingConvention.StdCall)]
    private static extern int D3DCompile(
        byte[] dados,
        nuint tamanho,
        [MarshalAs(UnmanagedType.LPStr)] string nome,
        nint defines,
        nint include,
        [MarshalAs(UnmanagedType.LPStr)] string entrada,
        [MarshalAs(UnmanagedType.LPStr)] string alvo,
        uint flags1,
        uint flags2,
        out nint codigo,
        out nint erros);

    private DesenhoDoPonteiro(ID3D11Device dev, ID3D11DeviceContext ctx, byte[] vs, byte[] ps)
    {
        _dev = dev;
        _ctx = ctx;

        _mt = ctx.QueryInterfaceOrNull<ID3D11Multithread>()
            ?? dev.QueryInterfaceOrNull<ID3D11Multithread>();

        _vs = dev.CreateVertexShader(vs);
        _ps = dev.CreatePixelShader(ps);
        // Cover blend: out = src + dst*(1-srcA), which is premultiplied-alpha over. Invert blend:
        // out = src*(1-dst) + dst*(1-src). A white texel on a 0.2 pixel gives 1*0.8 + 0.2*0 = 0.8,
        // an inversion; a black texel gives 0 + dst*1, leaving the pixel as it was.
        _misturar = dev.CreateBlendState(Mistura(Blend.One, Blend.InverseSourceAlpha));
        _inverter = dev.CreateBlendState(Mistura(Blend.InverseDestinationColor, Blend.InverseSourceColor));
        _amostra = dev.CreateSamplerState(SamplerDescription.PointClamp);
        _raster = dev.CreateRasterizerState(RasterizerDescription.CullNone);
    }

    /// <summary>
    /// The write mask leaves out alpha, so the target's alpha channel is never changed by either
    /// pass.
    /// </summary>
    private static BlendDescription Mistura(Blend origem, Blend destino)
    {
        var d = new BlendDescription();
        d.RenderTarget[0] = new RenderTargetBlendDescription
        {
            BlendEnable = true,
            SourceBlend = origem,
            DestinationBlend = destino,
            BlendOperation = BlendOperation.Add,
            SourceBlendAlpha = Blend.Zero,
            DestinationBlendAlpha = Blend.One,
            BlendOperationAlpha = BlendOperation.Add,
            RenderTargetWriteMask = ColorWriteEnable.Red | ColorWriteEnable.Green | ColorWriteEnable.Blue
        };
        return d;
    }

    /// <summary>
    /// Returns null instead of throwing on non-Windows platforms or when shader compilation or
    /// state creation fails with one of the listed exceptions; the reason goes to registro if one
    /// is given.
    /// </summary>
    public static DesenhoDoPonteiro? Criar(
        ID3D11Device dispositivo,
        ID3D11DeviceContext contexto,
        Action<string>? registro)
    {
        if (!OperatingSystem.IsWindows())
            return null;

        try
        {
            var vs = Compilar("vs", "vs_4_0");
            var ps = Compilar("ps", "ps_4_0");
            return new DesenhoDoPonteiro(dispositivo, contexto, vs, ps);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException
                                      or InvalidOperationException or SharpGen.Runtime.SharpGenException)
        {
            registro?.Invoke(
                $"ponteiro desenho indisponivel motivo=\"{ex.GetType().Name}: {ex.Message}\" (a captura segue sem o cursor)");
            return null;
        }
    }

    internal static byte[] Compilar(string entrada, string perfil)
    {
        var fonte = Encoding.ASCII.GetBytes(Hlsl);
        var hr = D3DCompile(
            fonte,
            (nuint)fonte.Length,
            "ponteiro.hlsl",
            0,
            0,
            entrada,
            perfil,
            D3DCOMPILE_ENABLE_STRICTNESS | D3DCOMPILE_OPTIMIZATION_LEVEL3,
            0,
            out var codigo,
            out var erros);

        // The error blob is read whenever it exists, but its text is used only in the failure
        // message.
        string? mensagem = null;
        if (erros != 0)
        {
            using var e = new Blob(erros);
            mensagem = e.AsString();
        }

        // A failing HRESULT or a missing bytecode blob both throw; any bytecode pointer is
        // released first.
        if (hr < 0 || codigo == 0)
        {
            if (codigo != 0) Marshal.Release(codigo);
            throw new InvalidOperationException($"D3DCompile({entrada}, {perfil}) hr=0x{hr:X8} {mensagem}".Trim());
        }

        // The bytecode is copied into a managed array before the blob is disposed.
        var b = new Blob(codigo);
        try
        {
            return b.AsBytes();
        }
        finally
        {
            b?.Dispose();
        }
    }

    public void DefinirAlvo(ID3D11Texture2D alvo, int largura, int altura)
    {
        // Calling again with the same texture and size keeps the existing view and the saved
        // rectangle.
        if (ReferenceEquals(alvo, _alvo) && largura == _alvoW && altura == _alvoH)
            return;
        _rtv?.Dispose();
        _alvo = alvo;
        _alvoW = largura;
        _alvoH = altura;
        _rtv = _dev.CreateRenderTargetView(alvo);
        // The saved rectangle referred to the previous target, so it is dropped rather than
        // restored into the new one.
        _guardado = default;
    }

    /// <summary>
    /// Discards the saved rectangle without copying it back, so the next Apagar or Desenhar leaves
    /// the target's current pixels as they are.
    /// </summary>
    public void Esquecer()
    {
        _guardado = default;
    }

    public void DefinirForma(FormaDoPonteiro f)
    {
        // The textures are recreated only on a size change; the pixel data is uploaded on every
        // call.
        if (f.Largura != _formaW || f.Altura != _formaH)
        {
            SoltarForma();
            _formaW = f.Largura;
            _formaH = f.Altura;
            (_texCobrir, _srvCobrir) = Textura(f.Largura, f.Altura);
            (_texInverter, _srvInverter) = Textura(f.Largura, f.Altura);
        }

        Subir(_texCobrir!, f.Cobrir, f.Largura);
        _temInverter = f.Inverter is not null;
        if (f.Inverter is not null)
            Subir(_texInverter!, f.Inverter, f.Largura);

        // The backup only grows, rounded up to a multiple of 64; for example, a 48x32 shape gives
        // side 48, which becomes (48+63)/64*64 = 64. Apagar runs first because the saved pixels
        // live in the texture about to be disposed.
        var lado = Math.Max(f.Largura, f.Altura);
        if (lado > _embaixoLado)
        {
            Apagar();
            _embaixo?.Dispose();
            _embaixoLado = (lado + 63) / 64 * 64;
            _embaixo = _dev.CreateTexture2D(new Texture2DDescription
            {
                Width = (uint)_embaixoLado,
                Height = (uint)_embaixoLado,
                MipLevels = 1,
                ArraySize = 1,
                Format = Format.B8G8R8A8_UNorm,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.ShaderResource
            });
        }
    }

    private (ID3D11Texture2D Tex, ID3D11ShaderResourceView Srv) Textura(int w, int h)
    {
        var t = _dev.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)w,
            Height = (uint)h,
            MipLevels = 1,
            ArraySize = 1,
            Format = Format.B8G8R8A8_UNorm,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.ShaderResource
        });
        return (t, _dev.CreateShaderResourceView(t));
    }

    /// <summary>
    /// Pins the array so its address stays fixed during UpdateSubresource; rows are assumed to be
    /// largura*4 bytes of BGRA.
    /// </summary>
    private void Subir(ID3D11Texture2D t, byte[] pixels, int largura)
    {
        var gh = GCHandle.Alloc(pixels, GCHandleType.Pinned);
        try
        {
            _ctx.UpdateSubresource(t, 0, null, gh.AddrOfPinnedObject(), (uint)(largura * 4), 0);
        }
        finally
        {
            gh.Free();
        }
    }

    public void Apagar()
    {
        // _guardado is cleared before the copy, so a second call does nothing.
        if (_guardado.Vazio || _alvo is null || _embaixo is null) return;
        var r = _guardado;
        _guardado = default;
        _mt?.Enter();
        try
        {
            // The backup was filled at its origin, so the copy reads from (0,0) and writes at the
            // saved rectangle's position.
            _ctx.CopySubresourceRegion(_alvo, 0, (uint)r.X, (uint)r.Y, 0, _embaixo, 0,
                new Box(0, 0, 0, r.Largura, r.Altura, 1));
        }
        finally
        {
            _mt?.Leave();
        }
    }

    public void Desenhar(RetanguloDoPonteiro onde)
    {
        Apagar();
        if (_alvo is null || _rtv is null || _srvCobrir is null || _embaixo is null) return;
        // Draws only when the rectangle matches the uploaded shape's size; otherwise the old
        // pointer has already been erased and nothing new is drawn.
        if (onde.Largura != _formaW || onde.Altura != _formaH) return;

        // r is the part that is backed up and later restored; the viewport below uses the
        // unclipped rectangle, so the shape keeps one texel per pixel at its real position.
        var r = GeometriaDoPonteiro.Recortar(onde, _alvoW, _alvoH);
        if (r.Vazio) return;

        _mt?.Enter();
        try
        {
            _ctx.CopySubresourceRegion(_embaixo, 0, 0, 0, 0, _alvo, 0,
                new Box(r.X, r.Y, 0, r.X + r.Largura, r.Y + r.Altura, 1));
            // Recorded right after the backup, so that the next Apagar restores exactly this
            // region.
            _guardado = r;

            _ctx.OMSetRenderTargets(_rtv);
            _ctx.RSSetViewport(new Viewport(onde.X, onde.Y, onde.Largura, onde.Altura));
            _ctx.RSSetState(_raster);

            _ctx.IASetInputLayout(null);
            _ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleStrip);
            _ctx.VSSetShader(_vs);
            _ctx.PSSetShader(_ps);
            _ctx.PSSetSampler(0, _amostra);

            _ctx.PSSetShaderResource(0, _srvCobrir);
            _ctx.OMSetBlendState(_misturar);
            _ctx.Draw(4, 0);

            if (_temInverter && _srvInverter is not null)
            {
                _ctx.PSSetShaderResource(0, _srvInverter);
                _ctx.OMSetBlendState(_inverter);
                _ctx.Draw(4, 0);
            }

            // Unbinds the resources and states set above, so later work on the same context does
            // not inherit the pointer pipeline.
            _ctx.PSSetShaderResource(0, null);
            _ctx.OMSetRenderTargets((ID3D11RenderTargetView?)null);
            _ctx.OMSetBlendState(null);
            _ctx.RSSetState(null);
            _ctx.VSSetShader(null);
            _ctx.PSSetShader(null);
        }
        finally
        {
            _mt?.Leave();
        }
    }

    private void SoltarForma()
    {
        _srvCobrir?.Dispose();
        _texCobrir?.Dispose();
        _srvInverter?.Dispose();
        _texInverter?.Dispose();
        _srvCobrir = _srvInverter = null;
        _texCobrir = _texInverter = null;
    }

    /// <summary>
    /// The device, the context and the target texture were passed in and are not disposed here.
    /// </summary>
    public void Dispose()
    {
        SoltarForma();
        _embaixo?.Dispose();
        _rtv?.Dispose();
        _raster.Dispose();
        _amostra.Dispose();
        _inverter.Dispose();
        _misturar.Dispose();
        _ps.Dispose();
        _vs.Dispose();
        _mt?.Dispose();
    }
}
