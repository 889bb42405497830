using System.Runtime.Versioning;
using Obvevo.Core.Screen.Api;
using Obvevo.Screen.Sessao;
using Obvevo.Screen.Video;

namespace Obvevo.Screen.Integracao;

/// <summary>
/// O vídeo de cada tela no Windows, em peças que a sessão liga ela mesma: a captura DDA do
/// monitor, a conversão BGRA→NV12 na GPU e o codificador da Media Foundation, todos no
/// dispositivo D3D11 da captura.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class FabricaDeVideoDoWindows(Action<string> registro) : IFabricaDeVideo
{
    public async Task<IVideoDaTela> AbrirAsync(PedidoDeVideo pedido, CancellationToken ct)
    {
        // The same pacing as MotorDeVideo: the DDA wait follows the frame step.
        var captura = new CapturaDda(pedido.Alvo.GdiName, registro)
        {
            EsperaMs = Math.Max(4, 500 / Math.Max(1, pedido.Fps)),
            IntervaloDoPonteiroNs = 1_000_000_000L / Math.Max(1, pedido.Fps),
        };
        ConversorNv12? conversor = null;
        try
        {
            await captura.StartAsync(ct).ConfigureAwait(false);
            conversor = new ConversorNv12(captura.Device, captura.Contexto, pedido.Width, pedido.Height,
                !captura.SuporteDeVideo, registro);
            // The session hands the encoder textures, so only the GPU conversion fits.
            if (!conversor.NaGpu)
                throw new InvalidOperationException("a conversão para NV12 não ficou na GPU: " + conversor.Caminho);
            var codificador = CodificadorMf.Criar(captura.Device,
                new EncoderSettings(pedido.Width, pedido.Height, pedido.Fps, pedido.BitrateKbps),
                preferirHardware: true, aceitaTextura: true, registro);
            return new VideoDaTela(captura, conversor, codificador);
        }
        catch
        {
            conversor?.Dispose();
            await captura.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    private sealed class VideoDaTela(CapturaDda captura, ConversorNv12 conversor, CodificadorMf codificador)
        : IVideoDaTela, IConversorDaTela
    {
        public IFrameSource Fonte => captura;

        public IVideoEncoder Codificador => codificador;

        public IConversorDaTela Conversor => this;

        /// <summary>O quadro da captura, girado como o monitor está, numa textura NV12 do tamanho do fluxo.</summary>
        public GpuFrame Converter(in GpuFrame quadro) => conversor.ParaTextura(in quadro, captura.Rotacao);

        /// <summary>Na ordem inversa da montagem: o dispositivo da captura sai por último.</summary>
        public async ValueTask DisposeAsync()
        {
            await codificador.DisposeAsync().ConfigureAwait(false);
            conversor.Dispose();
            await captura.DisposeAsync().ConfigureAwait(false);
        }
    }
}
