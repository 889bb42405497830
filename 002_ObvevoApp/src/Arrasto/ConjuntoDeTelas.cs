using System;
using System.Collections.Generic;
using System.Linq;
using Obvevo.Core.Protocol;
using Obvevo.Core.Screen.Api;
using Obvevo.Screen.Display;
using Obvevo.Screen.MonitorVirtual;

namespace Obvevo.App.Arrasto;

/// <summary>
/// As telas do PC no arrasto (<see cref="ModeloDoArrasto"/>), com os monitores
/// virtuais marcados à parte – o VDD do app mesmo, ou o da MTT.
/// </summary>
public sealed class ConjuntoDeTelas
{
    private readonly IReadOnlyList<string> _tipos;

    private ConjuntoDeTelas(
        IReadOnlyList<TelaDoArrasto> telas,
        int preferida,
        IReadOnlySet<int> virtuais,
        IReadOnlyList<string> tipos)
    {
        Telas = telas;
        Preferida = preferida;
        Virtuais = virtuais;
        _tipos = tipos;
        // Walls are computed once here; their Tela values are indices into Telas, in the same
        // order as the outputs.
        Paredes = ParedeDeFora.Todas([.. telas.Select(t => t.Pixels)], preferida, virtuais);
    }

    public IReadOnlyList<TelaDoArrasto> Telas { get; }

    /// <summary>O índice da tela preferida para o arrasto.</summary>
    public int Preferida { get; }

    /// <summary>Os índices dos monitores virtuais.</summary>
    public IReadOnlySet<int> Virtuais { get; }

    /// <summary>Onde uma tela encosta em fora das outras – as paredes do arrasto.</summary>
    public IReadOnlyList<ParedeDeFora> Paredes { get; }

    public TelaDoArrasto TelaPreferida => Telas[Preferida];

    /// <summary>A parede daquele lado, com a tela em que ela fica.</summary>
    public (ParedeDeFora Parede, TelaDoArrasto Tela)? NaParede(DragSide lado)
    {
        var parede = Paredes.FirstOrDefault(p => p.Lado == lado);
        // Only the first wall on that side is used; null when that side has none.
        return parede is null ? null : (parede, Telas[parede.Tela]);
    }

    /// <summary>
    /// Monta o conjunto a partir das saídas e do que o Avalonia diz de cada uma.
    /// </summary>
    public static ConjuntoDeTelas? De(
        IReadOnlyList<SaidaDeVideo> saidas,
        Func<SaidaDeVideo, (PixelRect? Pixels, double? Escala)>? doAvalonia = null)
    {
        // With no outputs there is no set at all, and callers get null.
        if (saidas.Count == 0)
        {
            return null;
        }

        var doVdd = Enumerable.Range(0, saidas.Count).Where(i => EhMonitorVirtual(saidas[i])).ToHashSet();

        // Se todas as saídas são virtuais, nenhuma é tratada como virtual.
        var todasVirtuais = doVdd.Count == saidas.Count;
        // This also keeps reais non-empty, so reais[0] below is always valid.
        var virtuais = todasVirtuais ? new HashSet<int>() : doVdd;

        var reais = Enumerable.Range(0, saidas.Count).Where(i => !virtuais.Contains(i)).ToList();
        var saidasReais = reais.Select(i => saidas[i]).ToList();
        var realDaPreferida = SeletorDeSaida.DoArrasto(saidasReais);
        // The selector works on the real outputs only, so its pick is mapped back to an index in
        // saidas. With outputs [virtual, real A, real B] and B picked, Preferida is 2.
        var preferida = realDaPreferida is null ? reais[0] : reais[saidasReais.IndexOf(realDaPreferida)];

        var telas = saidas.Select(s =>
        {
            // Without doAvalonia, or when it returns null, both pixels and scale reach
            // TelaDoArrasto.De as null.
            var (pixels, escala) = doAvalonia?.Invoke(s) ?? default;
            return TelaDoArrasto.De(s, pixels, escala);
        }).ToList();

        // doVdd is checked apart from virtuais so that a setup with only virtual monitors is still
        // labelled in the log.
        var tipos = saidas.Select((s, i) =>
            (s.Embutida ? " (integrada)" : "")
            + (s.Principal ? " (principal)" : "")
            + (virtuais.Contains(i) ? " (monitor virtual)" : doVdd.Contains(i) ? " (monitor virtual, a única tela)" : "")
            + (i == preferida ? " (preferida)" : "")).ToList();

        return new ConjuntoDeTelas(telas, preferida, virtuais, tipos);
    }

    /// <summary>Se a saída é de um monitor virtual – o VDD ou o da MTT.</summary>
    public static bool EhMonitorVirtual(SaidaDeVideo saida) =>
        OfertaDoMonitorVirtual.EMonitorDoVdd(OfertaDoMonitorVirtual.ModeloDoMonitor(
            saida.Edid?.Fabricante, saida.Edid?.Produto ?? 0, saida.Instancia));

    /// <summary>A linha do log que resume as telas e suas paredes.</summary>
    public string Resumo()
    {
        var telas = Telas.Select((t, i) => string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"{Nome(t)}{_tipos[i]} {t.Pixels.Width}x{t.Pixels.Height} px em ({t.Pixels.X}, {t.Pixels.Y}) a {t.Escala * 100.0:0}%"));

        var paredes = Paredes.Select(p =>
        {
            var tela = Telas[p.Tela];
            // Three cases: a strip with its range, a wall whose strip is off because of the
            // taskbar, and a wall with no strip at all.
            var faixa = p.Faixa is not null
                ? FaixasDaBorda.Quadro(p, tela) is { } quadro
                    ? DragSides.BordaHorizontal(p.Lado)
                        ? string.Create(System.Globalization.CultureInfo.InvariantCulture, $"faixa em x {quadro.X}–{quadro.X + quadro.Width}")
                        : string.Create(System.Globalization.CultureInfo.InvariantCulture, $"faixa em y {quadro.Y}–{quadro.Y + quadro.Height}")
                    : "sem faixa (a barra de tarefas está deste lado)"
                : "sem faixa (o display virtual encosta)";
            var eixo = DragSides.BordaHorizontal(p.Lado) ? "y" : "x";
            return string.Create(
                System.Globalization.CultureInfo.InvariantCulture,
                $"{DragSides.ParaFio(p.Lado)} em {Nome(tela)}, {eixo} {p.Coordenada}, {faixa}");
        });

        return "telas: " + string.Join("; ", telas) + " | paredes: " + string.Join("; ", paredes);
    }

    private static string Nome(TelaDoArrasto tela) => tela.Nome.Length > 0 ? tela.Nome : "tela sem nome";
}
