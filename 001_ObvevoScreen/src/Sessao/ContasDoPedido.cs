namespace Obvevo.Screen.Sessao;

using Obvevo.Core.Screen.Protocol;

/// <summary>
/// Os números do pedido, à parte da captura nativa: a caixa da imagem dentro do
/// fluxo, o bitrate de cada resolução e a taxa de quadros.
/// </summary>
public static class ContasDoPedido
{
    /// <summary>
    /// Encolhe o alvo para caber no fluxo com a mesma proporção, centralizado e com lados pares.
    /// </summary>
    public static ScreenRect Encaixe(int largura, int altura, int larguraAlvo, int alturaAlvo)
    {
        // sem informação do alvo, o fluxo inteiro
        if (larguraAlvo <= 0 || alturaAlvo <= 0) return new ScreenRect(0, 0, largura, altura);
        // a escala cabe nas duas medidas ao mesmo tempo: largura ou altura, o que apertar
        double escala = Math.Min((double)largura / larguraAlvo, (double)altura / alturaAlvo);
        // lados em par, e nunca além do fluxo (o arredondamento de um passo pode passar)
        int w = Math.Min(largura, Par((int)Math.Round(larguraAlvo * escala)));
        int h = Math.Min(altura, Par((int)Math.Round(alturaAlvo * escala)));
        // nunca menos de 2 pixels em cada lado
        w = Math.Max(2, w);
        h = Math.Max(2, h);
        // e centralizado no fluxo, também em par
        return new ScreenRect(Par((largura - w) / 2), Par((altura - h) / 2), w, h);
    }

    /// <summary>
    /// Integer division drops the odd pixel, so 1081 becomes 1080.
    /// </summary>
    private static int Par(int v) => v / 2 * 2;

    /// <summary>
    /// Bitrate proporcional à área e à taxa de quadros, entre 8000 e 50000 kbps.
    /// </summary>
    public static int BitrateKbps(int largura, int altura, int fps)
    {
        // Scales linearly from 35000 kbps at 1920x1080 and 96 fps; at 60 fps the same size gives
        // 35000 × 60 / 96 = 21875 kbps.
        return (int)Math.Min(50_000, Math.Max(8000, Math.Round(35_000.0 * largura * altura * fps / (1920.0 * 1080 * 96))));
    }

    /// <summary>
    /// Tamanho de saída para o Hello do tablet: sempre em paisagem, com lados pares.
    /// </summary>
    public static (int Largura, int Altura) TamanhoDoFluxo(ScreenHelloPayload h)
    {
        // A portrait 1201x1920 report becomes (1920, 1200).
        return (Math.Max(h.WidthPx, h.HeightPx) / 2 * 2, Math.Min(h.WidthPx, h.HeightPx) / 2 * 2);
    }

    /// <summary>
    /// FPS real do pedido: o configurado, limitado pela taxa de atualização da tela do tablet e
    /// nunca abaixo de 30.
    /// </summary>
    public static int Fps(ScreenHelloPayload h, int configurado)
    {
        // A missing MaxRefreshHz counts as 0, so the higher reported rate sets the cap.
        var refrescoAlto = Math.Max(h.RefreshHz, h.MaxRefreshHz ?? 0);
        // sem taxa informada, vale a configurada
        var refrescoDaTela = refrescoAlto > 0 ? (int)Math.Round(refrescoAlto) : configurado;
        // The 30 floor is applied last, so it wins over both the configured rate and the tablet's
        // refresh rate; a configured 24 still yields 30.
        return Math.Max(30, Math.Min(configurado, refrescoDaTela));
    }
}
