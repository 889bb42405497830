using Vortice.DXGI;

namespace Obvevo.Screen.Video;

/// <summary>
/// A conta de onde o ponteiro vai na textura capturada. O DDA dá a posição e a forma na
/// orientação em que se vê o monitor; a textura vem na orientação do painel, sem girar.
/// </summary>
public static class GeometriaDoPonteiro
{
    /// <summary>
    /// O retângulo da forma (<paramref name="largura"/> × <paramref name="altura"/>, no canto
    /// <paramref name="x"/>,<paramref name="y"/> da área de trabalho) dentro da imagem de
    /// <paramref name="larguraImagem"/> × <paramref name="alturaImagem"/>. Em 90 e 270 graus as
    /// medidas trocam, como na <see cref="FormaDoPonteiro.Girada"/>.
    /// </summary>
    public static RetanguloDoPonteiro NaImagem(int x, int y, int largura, int altura,
        int larguraImagem, int alturaImagem, ModeRotation rotacao) => rotacao switch
    {
        // A área de trabalho tem a largura da altura da imagem: (x, y) da tela é (y, A − x) na textura.
        ModeRotation.Rotate90 => new(y, alturaImagem - x - largura, altura, largura),
        ModeRotation.Rotate180 => new(larguraImagem - x - largura, alturaImagem - y - altura, largura, altura),
        ModeRotation.Rotate270 => new(larguraImagem - y - altura, x, altura, largura),
        _ => new(x, y, largura, altura),
    };

    /// <summary>A parte do retângulo que cabe em <paramref name="largura"/> × <paramref name="altura"/>; vazio se nada cabe.</summary>
    public static RetanguloDoPonteiro Recortar(RetanguloDoPonteiro r, int largura, int altura)
    {
        var x0 = Math.Max(r.X, 0);
        var y0 = Math.Max(r.Y, 0);
        var x1 = Math.Min(r.X + r.Largura, largura);
        var y1 = Math.Min(r.Y + r.Altura, altura);
        return x1 <= x0 || y1 <= y0 ? default : new(x0, y0, x1 - x0, y1 - y0);
    }
}
