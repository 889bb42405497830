using Avalonia;
using Obvevo.Core.Drag;
using Obvevo.Core.Protocol;
using Obvevo.Screen.Display;
using PixelRect = Obvevo.Core.Screen.Api.PixelRect;

namespace Obvevo.App.Arrasto;

/// <summary>
/// Uma tela do PC como o arrasto a vê: os pixels dela no desktop, a área útil (sem a barra de
/// tarefas), a escala e o tamanho em milímetros. Daí saem as medidas em DIPs da janela que a
/// cobre inteira, com a origem no canto de cima à esquerda da tela.
/// </summary>
public sealed record TelaDoArrasto(PixelRect Pixels, double Escala, DragScreen Milimetros, PixelRect AreaUtil)
{
    /// <summary>O que identifica a saída entre duas leituras; vazio quando ninguém diz.</summary>
    public string Id { get; init; } = "";

    /// <summary>O nome amigável da tela; vazio quando ninguém diz.</summary>
    public string Nome { get; init; } = "";

    /// <summary>
    /// A tela de uma saída de vídeo, com a área útil e a escala que o Avalonia dá dela; sem elas,
    /// a tela inteira e a escala do Windows.
    /// </summary>
    public static TelaDoArrasto De(SaidaDeVideo saida, PixelRect? areaUtil, double? escala)
    {
        var fisico = TamanhoFisico.De(saida);
        return new TelaDoArrasto(
            saida.Bounds,
            escala is > 0 and var e ? e : Math.Max(1, saida.EscalaPercent) / 100.0,
            new DragScreen(fisico.LarguraMm, fisico.AlturaMm),
            areaUtil ?? saida.Bounds)
        {
            Id = saida.Instancia ?? saida.GdiName,
            Nome = saida.Nome,
        };
    }

    /// <summary>A tela inteira em DIPs.</summary>
    public Size Tamanho => new(Pixels.Width / Escala, Pixels.Height / Escala);

    /// <summary>Quantos DIPs cabem num milímetro desta tela.</summary>
    public double DipPorMm => Milimetros.WidthMm > 0 ? Tamanho.Width / Milimetros.WidthMm : 96 / 25.4;

    /// <summary>A largura da foto que entra, em DIPs, da largura em milímetros que o outro lado mandou.</summary>
    public double LarguraDaFoto(double larguraMm) => larguraMm * DipPorMm;

    /// <summary>O comprimento da borda <paramref name="lado"/> em milímetros.</summary>
    public double ComprimentoMm(DragSide lado) => ArranjoDasBordas.Comprimento(Milimetros, lado);

    /// <summary>O comprimento da borda <paramref name="lado"/> em DIPs.</summary>
    public double ComprimentoDip(DragSide lado) => DragSides.BordaHorizontal(lado) ? Tamanho.Width : Tamanho.Height;

    /// <summary>Onde a posição em DIPs cai ao longo da borda, de 0 a 1.</summary>
    public double Fracao(DragSide lado, double posDip) => Math.Clamp(posDip / ComprimentoDip(lado), 0, 1);

    /// <summary>O ponto da borda <paramref name="lado"/> desta tela, a <paramref name="posDip"/> do começo dela.</summary>
    public Entrada NaBorda(DragSide lado, double posDip) => lado switch
    {
        DragSide.Left => new Entrada(0, posDip, lado),
        DragSide.Right => new Entrada(Tamanho.Width, posDip, lado),
        DragSide.Top => new Entrada(posDip, 0, lado),
        _ => new Entrada(posDip, Tamanho.Height, lado),
    };

    /// <summary>
    /// Onde entra nesta tela o que saiu pela borda <paramref name="ladoDoOutro"/> do outro aparelho
    /// na fração <paramref name="y"/>: na parede oposta, com os centros das duas bordas alinhados e
    /// o outro deslocado de <paramref name="ajusteMm"/> ao longo dela.
    /// </summary>
    public Entrada EntradaDe(double y, DragSide ladoDoOutro, DragScreen telaDoOutro, double ajusteMm = 0)
    {
        var parede = DragSides.Oposta(ladoDoOutro);
        var fracao = DragProtocol.PosicaoNoDestino(y, ladoDoOutro, telaDoOutro, Milimetros, ajusteMm);
        return NaBorda(parede, fracao * ComprimentoDip(parede));
    }

    /// <summary>A posição de um aparelho na borda (fração do comprimento, zero no centro) em milímetros.</summary>
    public double AjusteDaPosicao(DragSide lado, double posicao) => posicao * ComprimentoMm(lado);

    /// <summary>O centro da foto pousada: seis lugares no canto de baixo à direita da área útil.</summary>
    public Point Canto(int lugar)
    {
        const double margem = 56, passo = 80;
        var util = UtilEmDip();
        return new Point(util.Right - margem - lugar % 3 * passo, util.Bottom - margem - lugar / 3 * passo);
    }

    /// <summary>O canto do aviso de pouso: logo acima da foto, alinhado à direita dela, dentro da área útil.</summary>
    public Point LugarDoAvisoDoPouso(Point centroDaFoto, Size foto, Size aviso) => DentroDaArea(
        new Point(centroDaFoto.X + foto.Width / 2 - aviso.Width, centroDaFoto.Y - foto.Height / 2 - 10 - aviso.Height),
        aviso);

    /// <summary>O canto de um aviso perto da borda, centrado na posição, um pouco para dentro.</summary>
    public Point LugarDoAvisoNaBorda(DragSide lado, double posDip, Size aviso)
    {
        const double afastamento = 24;
        var ponto = NaBorda(lado, posDip);
        return DentroDaArea(lado switch
        {
            DragSide.Left => new Point(afastamento, ponto.Y - aviso.Height / 2),
            DragSide.Right => new Point(ponto.X - afastamento - aviso.Width, ponto.Y - aviso.Height / 2),
            DragSide.Top => new Point(ponto.X - aviso.Width / 2, afastamento),
            _ => new Point(ponto.X - aviso.Width / 2, ponto.Y - afastamento - aviso.Height),
        }, aviso);
    }

    /// <summary>Um ponto em DIPs desta tela nos pixels do desktop.</summary>
    public PixelPoint ParaPixels(Point ponto) =>
        new(Pixels.X + (int)Math.Round(ponto.X * Escala), Pixels.Y + (int)Math.Round(ponto.Y * Escala));

    /// <summary>A área útil em DIPs desta tela.</summary>
    private Rect UtilEmDip() => new(
        (AreaUtil.X - Pixels.X) / Escala, (AreaUtil.Y - Pixels.Y) / Escala, AreaUtil.Width / Escala, AreaUtil.Height / Escala);

    /// <summary>O canto que deixa a caixa inteira dentro da área útil (ou no começo dela, se não cabe).</summary>
    private Point DentroDaArea(Point canto, Size caixa)
    {
        var util = UtilEmDip();
        return new Point(
            Math.Max(util.X, Math.Min(canto.X, util.Right - caixa.Width)),
            Math.Max(util.Y, Math.Min(canto.Y, util.Bottom - caixa.Height)));
    }

    /// <summary>
    /// Um ponto numa borda, em DIPs da tela, e para que lado fica o dentro dela.
    /// </summary>
    public readonly record struct Entrada(double X, double Y, DragSide Borda)
    {
        public Point Ponto => new(X, Y);

        /// <summary>Se a travessia corre na vertical: pela borda de cima ou pela de baixo.</summary>
        public bool AndaNaVertical => DragSides.BordaHorizontal(Borda);

        /// <summary>O sentido do dentro ao longo da travessia: +1 da esquerda e de cima, -1 das outras.</summary>
        public double Dentro => Borda is DragSide.Left or DragSide.Top ? 1 : -1;

        /// <summary>O ponto <paramref name="dip"/> para dentro da tela (negativo: para fora).</summary>
        public Point ParaDentro(double dip) =>
            AndaNaVertical ? new Point(X, Y + Dentro * dip) : new Point(X + Dentro * dip, Y);
    }
}
