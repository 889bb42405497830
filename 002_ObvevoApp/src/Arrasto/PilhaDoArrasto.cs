using System.Globalization;
using Avalonia;

namespace Obvevo.App.Arrasto;

/// <summary>
/// A pilha de cartas mostrada durante o arrasto: cópias da mesma janela, uma em cima da outra,
/// levemente de lado.
///
/// <para>
/// No máximo <see cref="CartasNoMaximo"/> cartas são desenhadas; com mais de uma janela, um selo
/// com o <em>total</em> fica no canto de cima à direita. Puro: só pontos no tamanho dado — a quem
/// desenha cabe expressar em pixels.
/// </para>
/// </summary>
public sealed class PilhaDoArrasto
{
    /// <summary>No máximo 3 cartas desenhadas por pilha.</summary>
    public const int CartasNoMaximo = 3;

    /// <summary>A largura da pilha desenhada no canto.</summary>
    public const double LarguraNoCanto = 64;

    /// <summary>
    /// O menor diâmetro do selo em pixels de tela (ver <see cref="SeloNoCanto"/>).
    /// </summary>
    public const double SeloMinimo = 22;

    /// <summary>Monta a pilha de <paramref name="total"/> janelas no tamanho dado.</summary>
    public PilhaDoArrasto(int total, Size tamanho)
    {
        // A total of zero or less is drawn as one card with no badge.
        Total = Math.Max(1, total);
        Tamanho = tamanho;

        // De trás para a frente: a carta de índice 0 por último, para ficar na frente. O molde
        // desloca cada carta em frações da largura e a gira.
        double w = tamanho.Width;
        var meio = new Point(tamanho.Width / 2, tamanho.Height / 2);
        // Min keeps indices inside Molde, which holds one entry per card up to CartasNoMaximo.
        Cartas = Enumerable.Range(0, Math.Min(Total, CartasNoMaximo)).Reverse().Select(indice =>
        {
            var (dx, dy, graus) = Molde[indice];
            // Both offsets scale with the width, not the height. At width 64, card 1 sits 2.88
            // right of and 1.92 below the middle.
            return new Carta(indice, new Point(meio.X + dx * w, meio.Y + dy * w), graus);
        }).ToList();
        if (Total == 1)
            return;

        // The diameter is a fifth of the width, held between 20 and 36: width 64 gives 20, width
        // 200 gives 36.
        double diametro = Math.Min(36, Math.Max(20, w * 0.2));
        SeloDoTotal = new Selo(CentroDoSelo(diametro, tamanho), diametro, Total.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>Quantas janelas entraram na pilha.</summary>
    public int Total { get; }

    /// <summary>O tamanho da pilha inteira.</summary>
    public Size Tamanho { get; }

    /// <summary>
    /// As cartas da pilha, na ordem em que cada uma é desenhada: primeiro a de trás, por último a
    /// da frente.
    /// </summary>
    public IReadOnlyList<Carta> Cartas { get; }

    /// <summary>O número desenhado em cima da pilha, e <c>null</c> de uma janela só.</summary>
    public Selo? SeloDoTotal { get; }

    /// <summary>
    /// O mesmo selo, com o diâmetro aumentado para não ficar abaixo de <see cref="SeloMinimo"/>
    /// quando a pilha é desenhada na <paramref name="escala"/> dada.
    /// </summary>
    public Selo? SeloNoCanto(double escala)
    {
        // A zero or negative scale returns the badge unchanged instead of dividing by it.
        if (SeloDoTotal is not { } selo || escala <= 0)
            return SeloDoTotal;
        // The badge only grows: at scale 0.5 it needs 44 points to show as 22 pixels.
        double diametro = Math.Max(selo.Diametro, SeloMinimo / escala);
        // The centre is recomputed because its inset from the corner is a fifth of the diameter.
        return new Selo(CentroDoSelo(diametro, Tamanho), diametro, selo.Texto);
    }

    /// <summary>O selo fica no canto de cima à direita da pilha.</summary>
    private static Point CentroDoSelo(double diametro, Size tamanho) => new(
        tamanho.Width - diametro * 0.2,
        diametro * 0.2);

    /// <summary>
    /// O molde da pilha: deslocamento de cada carta em frações da largura e o giro em graus.
    /// </summary>
    private static readonly (double dX, double dY, double graus)[] Molde =
    [
        (0, 0, 0),
        (0.045, 0.030, -4.0),
        (-0.04, 0.055, 6.0),
    ];

    /// <summary>Uma carta da pilha: o centro dela e o giro em graus.</summary>
    public sealed record Carta(int Indice, Point Centro, double Graus);

    /// <summary>O selo com o total de janelas.</summary>
    public sealed record Selo(Point Centro, double Diametro, string Texto)
    {
        /// <summary>O tamanho da fonte do texto do selo.</summary>
        public double Fonte => Diametro * 0.5;
    }
}
