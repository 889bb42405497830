namespace Obvevo.Screen.Sessao;

using Obvevo.Core.Screen.Protocol;

/// <summary>
/// Tudo que muda de uma reunião para a outra e o caminho de captura leva em
/// conta: o monitor, a resolução pedida, a taxa e a área aproveitada.
/// </summary>
/// <param name="DeviceId">Identificação do tablet.</param>
/// <param name="Mode">Modo de vídeo pedido.</param>
/// <param name="Alvo">A superfície que a captura leva.</param>
/// <param name="Width">Largura pedida pelo tablet, já no formato que sai.</param>
/// <param name="Height">Altura pedida pelo tablet, já no formato que sai.</param>
/// <param name="Fps">Taxa pedida.</param>
/// <param name="BitrateKbps">Taxa de bits do código, em kbps.</param>
/// <param name="Content">A área do fluxo ocupada pela imagem.</param>
public sealed record PedidoDeVideo(
    string DeviceId,
    ScreenMode Mode,
    AlvoDeCaptura Alvo,
    int Width,
    int Height,
    int Fps,
    int BitrateKbps,
    ScreenRect Content);

/// <summary>
/// Abre a fonte de quadros de um pedido.
/// </summary>
public interface IFabricaDeVideo
{
    /// <summary>
    /// Abre a fonte pronta para uso, na largura e altura do fluxo.
    /// </summary>
    Task<IVideoDaTela> AbrirAsync(PedidoDeVideo pedido, CancellationToken ct);

    /// <summary>
    /// Largura e altura do fluxo de saída; por padrão, as pedidas.
    /// </summary>
    public (int Largura, int Altura) TamanhoDoFluxo(int largura, int altura) => (largura, altura);
}
