using Obvevo.Core.Protocol;
using Obvevo.Core.Screen.Api;

namespace Obvevo.App.Arrasto;

/// <summary>
/// Trecho contíguo de coordenadas, de <see cref="De"/> (incluso) a <see cref="Ate"/> (excluso),
/// válido para os dois eixos de um layout.
/// </summary>
public readonly record struct Trecho(int De, int Ate)
{
    /// <summary>Quantos pixels o trecho cobre.</summary>
    public int Comprimento => Ate - De;
}

/// <summary>
/// A parede de fora do conjunto de telas pela qual o arrasto sai, num lado.
///
/// <para>
/// Para cada lado, <see cref="De"/> usa a tela preferida quando a borda dela está livre inteira;
/// se não está, escolhe a tela cuja borda mais sobressai do bloco de monitores, a mais próxima do
/// centro da preferida.
/// </para>
/// <para>
/// <see cref="Coordenada"/> é a da parede e <see cref="Faixa"/> o trecho dela, presente só quando
/// a borda da tela escolhida está livre inteira.
/// </para>
/// </summary>
public sealed record ParedeDeFora(DragSide Lado, int Tela, int Coordenada, Trecho? Faixa)
{
    /// <summary>A parede de fora de cada lado que tem uma.</summary>
    /// <param name="telas">As telas do computador.</param>
    /// <param name="preferida">A tela onde o gesto começou.</param>
    /// <param name="virtuais">Índices de telas que o mouse não pode alcançar: nunca viram parede
    /// de saída.</param>
    public static IReadOnlyList<ParedeDeFora> Todas(
        IReadOnlyList<PixelRect> telas,
        int preferida,
        IReadOnlySet<int>? virtuais = null) =>
        DragSides.Todas.Select(lado => De(lado, telas, preferida, virtuais))
            .OfType<ParedeDeFora>()
            .ToList();

    /// <summary>A parede de fora de um lado, ou <c>null</c> se não há tela alcançável.</summary>
    public static ParedeDeFora? De(
        DragSide lado,
        IReadOnlyList<PixelRect> telas,
        int preferida,
        IReadOnlySet<int>? virtuais = null)
    {
        var candidatas = Enumerable.Range(0, telas.Count)
            .Where(i => virtuais?.Contains(i) != true)
            .ToList();
        // When every screen is virtual there is no wall on this side, and Todas leaves the side
        // out.
        if (candidatas.Count == 0)
            return null;
        // A preferred index that is virtual or outside the list falls back to the lowest reachable
        // index.
        if (!candidatas.Contains(preferida))
            preferida = candidatas[0];

        int escolhida;
        if (LivreInteira(lado, preferida, telas))
        {
            escolhida = preferida;
        }
        else
        {
            // A parede que segura o cursor é a que mais sobressai do bloco de monitores: a menor
            // coordenada à esquerda e em cima, a maior à direita e embaixo.
            var menorEhDeFora = lado is DragSide.Left or DragSide.Top;
            var maisDeFora = menorEhDeFora
                ? candidatas.Min(i => Borda(lado, telas[i]))
                : candidatas.Max(i => Borda(lado, telas[i]));
            var centro = Centro(lado, telas[preferida]);
            // Ties at the outermost coordinate go to the screen whose centre along the edge is
            // nearest the preferred one's centre, then to the lowest index, so the choice is
            // stable.
            escolhida = candidatas
                .Where(i => Borda(lado, telas[i]) == maisDeFora)
                .OrderBy(i => Math.Abs(Centro(lado, telas[i]) - centro))
                .ThenBy(i => i)
                .First();
        }

        var tela = telas[escolhida];
        var (inicio, fim) = AoLongo(lado, tela);
        // Faixa is checked again for the chosen screen, because an outermost edge can still be
        // partly covered by another screen. In that case Faixa stays null.
        Trecho? faixa = LivreInteira(lado, escolhida, telas) ? new Trecho(inicio, fim) : null;
        return new ParedeDeFora(lado, escolhida, Borda(lado, tela), faixa);
    }

    /// <summary>
    /// Os trechos da borda <paramref name="lado"/> da tela <paramref name="indice"/> que não
    /// encostam em nenhuma outra tela, em ordem crescente.
    /// </summary>
    public static IReadOnlyList<Trecho>? TrechosLivres(
        DragSide lado,
        int indice,
        IReadOnlyList<PixelRect> telas)
    {
        var tela = telas[indice];
        var borda = Borda(lado, tela);
        var (inicio, fim) = AoLongo(lado, tela);
        List<Trecho> livres = [];
        var atual = inicio;
        // Every screen counts as a neighbour here, virtual ones included, if its opposite edge
        // sits on this coordinate and overlaps this edge by more than zero. A shared corner does
        // not block.
        var vizinhas = Enumerable.Range(0, telas.Count)
            .Where(i => i != indice)
            .Select(i => telas[i])
            .Where(outra =>
            {
                var (a, b) = AoLongo(lado, outra);
                return Borda(DragSides.Oposta(lado), outra) == borda
                    && Math.Min(b, fim) - Math.Max(a, inicio) > 0;
            })
            .Select(outra =>
            {
                var (a, b) = AoLongo(lado, outra);
                return new Trecho(Math.Max(a, inicio), Math.Min(b, fim));
            })
            .OrderBy(t => t.De);
        foreach (var t in vizinhas)
        {
            if (t.De > atual)
                livres.Add(new Trecho(atual, t.De));
            // Max keeps overlapping neighbours from moving the cursor back: stretches [0,500) and
            // [200,300) leave atual at 500.
            atual = Math.Max(atual, t.Ate);
        }
        if (fim > atual)
            livres.Add(new Trecho(atual, fim));
        return livres;
    }

    private static bool LivreInteira(DragSide lado, int indice, IReadOnlyList<PixelRect> telas)
    {
        var (inicio, fim) = AoLongo(lado, telas[indice]);
        // An edge is free only as one stretch equal to the whole edge. Edge 0..1920 with a
        // neighbour on 0..800 yields [800,1920) and fails.
        return TrechosLivres(lado, indice, telas) is [var unico] && unico == new Trecho(inicio, fim);
    }

    /// <summary>A coordenada da borda <paramref name="lado"/> da tela.</summary>
    internal static int Borda(DragSide lado, PixelRect tela) => lado switch
    {
        DragSide.Left => tela.X,
        DragSide.Right => tela.X + tela.Width,
        DragSide.Top => tela.Y,
        DragSide.Bottom => tela.Y + tela.Height,
        _ => throw new ArgumentOutOfRangeException(nameof(lado), lado, "borda que não existe"),
    };

    /// <summary>As coordenadas em que a borda <paramref name="lado"/> corre, da tela.</summary>
    internal static (int Inicio, int Fim) AoLongo(DragSide lado, PixelRect tela) =>
        DragSides.BordaHorizontal(lado)
            ? (tela.X, tela.X + tela.Width)
            : (tela.Y, tela.Y + tela.Height);

    private static double Centro(DragSide lado, PixelRect tela)
    {
        var (inicio, fim) = AoLongo(lado, tela);
        // Dividing by 2.0 keeps the half on an odd length: 0..1919 gives 959.5.
        return (inicio + fim) / 2.0;
    }
}
