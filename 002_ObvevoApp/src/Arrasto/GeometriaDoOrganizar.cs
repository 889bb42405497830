using Obvevo.Core.Drag;
using Obvevo.Core.Protocol;
using Avalonia;

namespace Obvevo.App.Arrasto;

/// <summary>Que tamanho tem cada aparelho no desenho do palco.</summary>
public readonly record struct MedidasDoAparelho(double Largura, double AlturaDaTela, double Altura, double Raio, double Logo);

/// <summary>
/// A geometria do palco: onde ficam o PC, as zonas de soltar, as barras e os aparelhos,
/// e como um ponto do palco vira uma borda e uma posição nela.
/// </summary>
public static class GeometriaDoOrganizar
{
    // O que aparece: o PC ao meio, com a área de soltar em volta.
    public const double LarguraDoPc = 280, AlturaDoPc = 176, Vao = 26, CentroY = 240, BaseDoPc = 20;
    public const double TopoDaBandeja = 508;
    /// <summary>
    /// The tray starts 26 below the tray top, and its middle sits 56 below that: 508 + 26 + 56 =
    /// 590.
    /// </summary>
    public const double MeioDaBandeja = TopoDaBandeja + Vao + 56;                  // 590
    public const double PassoDaBandeja = 150;
    /// <summary>
    /// The narrowest stage is one tray step plus 470: 150 + 470 = 620.
    /// </summary>
    public const double LarguraMinima = PassoDaBandeja + 470;
    public const double Altura = TopoDaBandeja + 152;                              // 660

    // O nome de cada aparelho e as barras que marcam a posição na borda.
    public const double LarguraDoNome = 140, EspessuraDaBarra = 3, BarraNaLateral = 68, BarraEmCimaEmbaixo = 80, AfastamentoDaZona = 8;
    public const double FundoDaZona = 112;
    /// <summary>
    /// These are half the PC frame, 140 by 88. All edge and zone math measures from the stage
    /// centre by these halves.
    /// </summary>
    private const double MeiaLargura = LarguraDoPc / 2, MeiaAltura = AlturaDoPc / 2;

    // A espessura do traço que marca a borda escolhida no PC.
    public const double EspessuraDoTraco = 2;
    // O arredondamento dos cantos do PC; o traço das bordas começa depois dele.
    public const double RaioDoPc = 12;

    // piso(x + 0,5), como o Math.Round do JavaScript.
    private static double Redondo(double valor) => Math.Floor(valor + 0.5);

    /// <summary>Os números de cada aparelho no desenho.</summary>
    public static MedidasDoAparelho Medidas(TipoDeAparelho tipo) => tipo switch
    {
        TipoDeAparelho.Tablet => new(72, 98, 98, 10, Logo: Vao),
        TipoDeAparelho.Notebook => new(100, 62, BarraNaLateral, Raio: 6, 24),
        TipoDeAparelho.DeMesa => new(100, 64, 76, 5, Logo: 24),
        _ => new(46, MeiaAltura, MeiaAltura, 11, Logo: 22),
    };

    /// <summary>
    /// With a stage width of 620, the PC frame spans x 170 to 450 and y 152 to 328.
    /// </summary>
    public static Rect QuadroDoPc(double largura) =>
        new(largura / 2 - MeiaLargura, CentroY - MeiaAltura, LarguraDoPc, AlturaDoPc);

    /// <summary>
    /// The neck (14 tall) and the foot (6 tall) sit under the frame and add up to BaseDoPc (20). So
    /// anything below the PC starts at 328 + 20 = 348.
    /// </summary>
    public static Rect PescocoDoPc(double largura) =>
        new(largura / 2 - 18, CentroY + MeiaAltura, 36, 14);

    public static Rect PeDoPc(double largura) =>
        new(largura / 2 - 64, CentroY + MeiaAltura + 14, 128, 6);

    /// <summary>O traço na borda do PC que está escolhida.</summary>
    public static Rect QuadroDoTraco(DragSide borda, double largura) => borda switch
    {
        DragSide.Left => new Rect(largura / 2 - MeiaLargura, CentroY - MeiaAltura + RaioDoPc, EspessuraDoTraco, AlturaDoPc - 2 * RaioDoPc),
        DragSide.Right => new Rect(largura / 2 + MeiaLargura - EspessuraDoTraco, CentroY - MeiaAltura + RaioDoPc, EspessuraDoTraco, AlturaDoPc - 2 * RaioDoPc),
        DragSide.Top => new Rect(largura / 2 - MeiaLargura + RaioDoPc, CentroY - MeiaAltura, LarguraDoPc - 2 * RaioDoPc, EspessuraDoTraco),
        _ => new Rect(largura / 2 - MeiaLargura + RaioDoPc, CentroY + MeiaAltura - EspessuraDoTraco, LarguraDoPc - 2 * RaioDoPc, EspessuraDoTraco),
    };

    /// <summary>
    /// A zona sob o ponto: nenhuma fora do desenho ou em cima do PC, sem borda na bandeja e,
    /// no resto, a borda do lado para o qual o ponto mais se afasta do PC.
    /// </summary>
    public static ZonaDoOrganizar? ZonaEm(Point ponto, double largura)
    {
        // The tray is checked before the PC. Any point at y 508 or lower belongs to the tray,
        // whatever its x.
        if (!NoDesenho(ponto, largura)) return null;
        if (ponto.Y >= TopoDaBandeja) return ZonaDoOrganizar.SemBorda;
        var dx = ponto.X - largura / 2;
        var dy = ponto.Y - CentroY;
        // A point over the PC frame itself is no drop zone.
        if (Math.Abs(dx) <= MeiaLargura && Math.Abs(dy) <= MeiaAltura) return null;
        // Dividing by the half sizes makes the PC's own diagonals the dividing lines. For example,
        // dx -200 and dy 100 give 1.43 against 1.14, which means Left.
        var relativoX = dx / MeiaLargura;
        var relativoY = dy / MeiaAltura;
        // A point exactly on a diagonal goes to the side edges, not to top or bottom.
        if (Math.Abs(relativoX) >= Math.Abs(relativoY))
            return dx < 0 ? ZonaDoOrganizar.Esquerda : ZonaDoOrganizar.Direita;
        return dy < 0 ? ZonaDoOrganizar.EmCima : ZonaDoOrganizar.Embaixo;
    }

    public static bool NoDesenho(Point ponto, double largura) =>
        ponto.X >= 0 && ponto.X <= largura && ponto.Y >= 0 && ponto.Y <= Altura;

    /// <summary>
    /// This is the raw fraction along the edge, passed through the edge layout's normalisation.
    /// </summary>
    public static double PosicaoPara(ZonaDoOrganizar zona, Point ponto, double largura) =>
        ArranjoDasBordas.NormalizarPosicao(PosicaoCruaPara(zona, ponto, largura));

    /// <summary>A posição ao longo da borda, relativa ao tamanho do PC, antes de normalizar.</summary>
    public static double PosicaoCruaPara(ZonaDoOrganizar zona, Point ponto, double largura) => zona switch
    {
        ZonaDoOrganizar.Esquerda or ZonaDoOrganizar.Direita => (ponto.Y - CentroY) / AlturaDoPc,
        ZonaDoOrganizar.EmCima or ZonaDoOrganizar.Embaixo => (ponto.X - largura / 2) / LarguraDoPc,
        _ => 0,
    };

    /// <summary>A posição limitada ao que cabe ao longo do PC.</summary>
    public static double NoPalco(double posicao) => Math.Clamp(posicao, -0.5, 0.5);

    /// <summary>A área de soltar de cada borda.</summary>
    public static Rect QuadroDaZona(DragSide borda, double largura) => borda switch
    {
        DragSide.Left => new Rect(largura / 2 - (MeiaLargura + AfastamentoDaZona + FundoDaZona), CentroY - MeiaAltura, FundoDaZona, AlturaDoPc),
        DragSide.Right => new Rect(largura / 2 + MeiaLargura + AfastamentoDaZona, CentroY - MeiaAltura, FundoDaZona, AlturaDoPc),
        DragSide.Top => new Rect(largura / 2 - MeiaLargura, CentroY - MeiaAltura - AfastamentoDaZona - FundoDaZona, LarguraDoPc, FundoDaZona),
        _ => new Rect(largura / 2 - MeiaLargura, CentroY + MeiaAltura + BaseDoPc + AfastamentoDaZona, LarguraDoPc, FundoDaZona),
    };

    /// <summary>
    /// The position is limited to ±0.5, so the bar's centre never passes the ends of the PC.
    /// </summary>
    public static Rect QuadroDaBarra(DragSide borda, double posicao, double largura) =>
        QuadroDaBarraNoPalco(borda, NoPalco(posicao), largura);

    /// <summary>
    /// The bars touch the PC's outer edge. The bottom bar sits below the stand (BaseDoPc), not the
    /// frame. Only the side bars round their y.
    /// </summary>
    private static Rect QuadroDaBarraNoPalco(DragSide borda, double posicao, double largura) => borda switch
    {
        DragSide.Left => new Rect(largura / 2 - (MeiaLargura + EspessuraDaBarra), Redondo(CentroY + posicao * AlturaDoPc - BarraNaLateral / 2), EspessuraDaBarra, BarraNaLateral),
        DragSide.Right => new Rect(largura / 2 + MeiaLargura, Redondo(CentroY + posicao * AlturaDoPc - BarraNaLateral / 2), EspessuraDaBarra, BarraNaLateral),
        DragSide.Top => new Rect(largura / 2 + posicao * LarguraDoPc - BarraEmCimaEmbaixo / 2, CentroY - MeiaAltura - EspessuraDaBarra, BarraEmCimaEmbaixo, EspessuraDaBarra),
        _ => new Rect(largura / 2 + posicao * LarguraDoPc - BarraEmCimaEmbaixo / 2, CentroY + MeiaAltura + BaseDoPc, BarraEmCimaEmbaixo, EspessuraDaBarra),
    };

    /// <summary>O canto do aparelho encostado numa borda do PC, na posição dada.</summary>
    public static Point NaBorda(TipoDeAparelho tipo, DragSide borda, double posicao, double largura)
    {
        // The device stays Vao (26) clear of the PC and, below it, clear of the stand. For a phone
        // on the left at position 0 with width 620: x = 310 - (140 + 26 + 46) = 98 and y =
        // floor(240 - 44 + 0.5) = 196.
        var medidas = Medidas(tipo);
        posicao = NoPalco(posicao);
        return borda switch
        {
            DragSide.Left => new Point(largura / 2 - (MeiaLargura + Vao + medidas.Largura), Redondo(CentroY + posicao * AlturaDoPc - medidas.Altura / 2)),
            DragSide.Right => new Point(largura / 2 + MeiaLargura + Vao, Redondo(CentroY + posicao * AlturaDoPc - medidas.Altura / 2)),
            DragSide.Top => new Point(largura / 2 + posicao * LarguraDoPc - medidas.Largura / 2, CentroY - MeiaAltura - Vao - medidas.Altura),
            _ => new Point(largura / 2 + posicao * LarguraDoPc - medidas.Largura / 2, CentroY + MeiaAltura + BaseDoPc + Vao),
        };
    }

    /// <summary>O canto do aparelho na bandeja, centrada no palco.</summary>
    public static Point NaBandeja(TipoDeAparelho tipo, int indice, int quantos, double largura)
    {
        // Slots are centred on the stage middle, 150 apart. With 3 devices the offsets are -1, 0
        // and +1 steps. For phone 0 of 2 with width 620: x = 310 - 75 - 23 = 212 and y = floor(590
        // - 44 - 8 + 0.5) = 538.
        var medidas = Medidas(tipo);
        return new Point(
            largura / 2 + (indice - (quantos - 1) / 2.0) * PassoDaBandeja - medidas.Largura / 2,
            Redondo(MeioDaBandeja - medidas.Altura / 2 - 8));
    }

    /// <summary>O canto do aparelho centrado no cursor.</summary>
    public static Point NoCursor(TipoDeAparelho tipo, Point cursor)
    {
        var medidas = Medidas(tipo);
        return new Point(cursor.X - medidas.Largura / 2, Redondo(cursor.Y - medidas.Altura / 2));
    }

    /// <summary>Onde fica o nome, relativo ao aparelho: centrado, sem invadir o PC quando o aparelho está numa lateral.</summary>
    public static Point LugarDoNome(TipoDeAparelho tipo, bool emCima, DragSide? borda = null)
    {
        var medidas = Medidas(tipo);
        // The name is wider than every device, so this is negative. For a phone it is (46 - 140) /
        // 2 = -47.
        var centrado = (medidas.Largura - LarguraDoNome) / 2;
        // On the left, the name's right end stops 6 short of the PC (device width + Vao - 6). On
        // the right, the name starts no more than 20 left of the device, which also keeps it 6
        // clear of the PC.
        var x = borda switch
        {
            DragSide.Left => Math.Min(centrado, medidas.Largura + Vao - 6 - LarguraDoNome),
            DragSide.Right => Math.Max(centrado, -20),
            _ => centrado,
        };
        // Above the device the name sits 22 up. Below it, the name sits 6 under the device's full
        // height.
        return new Point(x, emCima ? -22 : medidas.Altura + 6);
    }

    /// <summary>
    /// This and Zona are inverses for the four edges. SemBorda maps to null, and null maps to
    /// SemBorda.
    /// </summary>
    public static DragSide? Borda(this ZonaDoOrganizar zona) => zona switch
    {
        ZonaDoOrganizar.Esquerda => DragSide.Left,
        ZonaDoOrganizar.Direita => DragSide.Right,
        ZonaDoOrganizar.EmCima => DragSide.Top,
        ZonaDoOrganizar.Embaixo => DragSide.Bottom,
        _ => null,
    };

    public static ZonaDoOrganizar Zona(DragSide? borda) => borda switch
    {
        DragSide.Left => ZonaDoOrganizar.Esquerda,
        DragSide.Right => ZonaDoOrganizar.Direita,
        DragSide.Top => ZonaDoOrganizar.EmCima,
        DragSide.Bottom => ZonaDoOrganizar.Embaixo,
        _ => ZonaDoOrganizar.SemBorda,
    };

    /// <summary>
    /// O tipo do aparelho: pela plataforma quando ela diz (<c>macos</c> é Notebook, <c>windows</c> é DeMesa);
    /// sem ela, pelo menor lado da tela (100mm ou mais é Tablet) e, sem tela, pelo nome.
    /// </summary>
    public static TipoDeAparelho TipoDe(string plataforma, DragScreen? tela, string nome)
    {
        // The platform wins over the screen. A macos or windows device is never classed by screen
        // size or name.
        if (plataforma.Equals("macos", StringComparison.OrdinalIgnoreCase)) return TipoDeAparelho.Notebook;
        if (plataforma.Equals("windows", StringComparison.OrdinalIgnoreCase)) return TipoDeAparelho.DeMesa;
        // The shorter side is used, so the result doesn't depend on orientation. 100 mm or more is
        // a Tablet.
        if (tela is { } t) return Math.Min(t.WidthMm, t.HeightMm) >= 100 ? TipoDeAparelho.Tablet : TipoDeAparelho.Celular;
        // Matching is by substring ignoring case, anywhere in the name.
        return nome.Contains("tab", StringComparison.OrdinalIgnoreCase) || nome.Contains("pad", StringComparison.OrdinalIgnoreCase)
            ? TipoDeAparelho.Tablet : TipoDeAparelho.Celular;
    }

    /// <summary>Que sistema o aparelho está rodando (<see cref="SistemaDoAparelho"/>).</summary>
    public static SistemaDoAparelho SistemaDe(string plataforma) => plataforma.ToLowerInvariant() switch
    {
        "ios" or "macos" => SistemaDoAparelho.Apple,
        "windows" => SistemaDoAparelho.Windows,
        _ => SistemaDoAparelho.Android,
    };
}
