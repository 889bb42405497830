/*
 * Decides which video output the screen goes to and whether to extend or mirror. Principal picks
 * the primary output, Outros lists the rest in left-to-right order, and Escolher prefers the one
 * remembered from before. Resolver combines these into an AlvoDoMonitor, falling back to mirroring
 * the primary when there is no other output. When the primary is the virtual display,
 * PrincipalDeVerdade finds a physical screen to treat as primary instead. Reposicionar maps a
 * window rectangle from one output onto another.
 */
using System.Collections.ObjectModel;
using Obvevo.Core.Screen.Api;
using Obvevo.Core.Screen.Protocol;
using Obvevo.Screen.MonitorVirtual;

namespace Obvevo.App.ViewModels;

public sealed record SaidaDeVideo(
    string GdiName,
    string Nome,
    PixelRect Bounds,
    bool Principal,
    string? Modelo = null,
    bool Embutida = false)
{
    /// <summary>
    /// Decided from Modelo alone by OfertaDoMonitorVirtual.EMonitorDoVdd; the virtual-display
    /// filters below all rest on it.
    /// </summary>
    public bool DoVdd => OfertaDoMonitorVirtual.EMonitorDoVdd(Modelo);
}

/// `Nome` é o do monitor de verdade; a porta costuma não ser a mesma.
public sealed record MonitorLembrado(string GdiName, string Nome);

/// <summary>
/// SemOutroMonitor is set only by Resolver's fallback, when another monitor was wanted and none was
/// found.
/// </summary>
public sealed record AlvoDoMonitor(
    ScreenMode Modo,
    SaidaDeVideo Saida,
    bool SemOutroMonitor);

public static class ResolucaoDoMonitor
{
    /// <summary>
    /// The flagged output, or else the first one; null only for an empty list.
    /// </summary>
    public static SaidaDeVideo? Principal(IReadOnlyList<SaidaDeVideo> saidas)
        => saidas.FirstOrDefault(s => s.Principal) ?? saidas.FirstOrDefault();

    /// Nunca o principal — é dele que se está saindo.
    public static IReadOnlyList<SaidaDeVideo> Outros(IReadOnlyList<SaidaDeVideo> saidas)
    {
        SaidaDeVideo? principal = Principal(saidas);
        // Excludes the chosen primary by reference, which covers the unflagged fallback, and any
        // flagged output. Sorting by X, Y, then name makes outros[0] the leftmost, then topmost,
        // output.
        var destinos = saidas.Where(s => !ReferenceEquals(s, principal) && !s.Principal)
            .OrderBy(s => s.Bounds.X).ThenBy(s => s.Bounds.Y)
            .ThenBy(s => s.GdiName, StringComparer.OrdinalIgnoreCase)
            .ToList();
        return new ReadOnlyCollection<SaidaDeVideo>(destinos);
    }

    public static SaidaDeVideo? OutroMonitor(IReadOnlyList<SaidaDeVideo> saidas, MonitorLembrado? lembrado)
        => Escolher(Outros(saidas), lembrado);

    /// <summary>
    /// Answers only when the primary is virtual. Among physical outputs, a built-in panel comes
    /// first (true sorts first under OrderByDescending), then the smallest gap to the virtual
    /// rectangle. Null when every output is virtual.
    /// </summary>
    public static SaidaDeVideo? PrincipalDeVerdade(IReadOnlyList<SaidaDeVideo> saidas)
    {
        SaidaDeVideo? vdd = Principal(saidas);
        if (vdd is null || !vdd.DoVdd) return null;
        return saidas.Where(s => !s.DoVdd)
            .OrderByDescending(s => s.Embutida)
            .ThenBy(s => Folga(s.Bounds, vdd.Bounds))
            .ThenBy(s => s.Bounds.X).ThenBy(s => s.Bounds.Y)
            .ThenBy(s => s.GdiName, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();
    }

    /// O mesmo que `OutroMonitor` — mas quando o Windows está em estender, o que está na
    /// área de trabalho costuma ser o virtual, e então não há "outro" algum para ele achar.
    public static SaidaDeVideo? OutroMonitorDoEstender(IReadOnlyList<SaidaDeVideo> saidas, MonitorLembrado? lembrado, bool devolveAPrincipal)
    {
        // Copies the list so that only the physical primary carries Principal, which turns the
        // virtual display into a candidate in Outros. Because `with` makes new records, the result
        // fails ReferenceEquals against the caller's list.
        if (devolveAPrincipal && PrincipalDeVerdade(saidas) is { } real)
        {
            var separadas = new List<SaidaDeVideo>();
            separadas.AddRange(saidas.Select(s => s with { Principal = ReferenceEquals(s, real) }));
            saidas = new ReadOnlyCollection<SaidaDeVideo>(separadas);
        }
        return OutroMonitor(saidas, lembrado);
    }

    public static bool PrendeOMonitorVirtual(IReadOnlyList<SaidaDeVideo> saidas, MonitorLembrado? lembrado)
        => !saidas.Any(s => s.DoVdd) && MonitorVirtualEODoTablet(saidas, lembrado);

    /// <summary>
    /// True with nothing remembered; otherwise false only if a non-primary physical output has
    /// exactly the remembered Nome.
    /// </summary>
    public static bool MonitorVirtualEODoTablet(IReadOnlyList<SaidaDeVideo> saidas, MonitorLembrado? lembrado)
        => lembrado is null || !Outros(saidas).Any(s => !s.DoVdd && string.Equals(s.Nome, lembrado.Nome, StringComparison.Ordinal));

    /// O quanto cabe de vazio entre dois retângulos.
    private static long Folga(PixelRect a, PixelRect b)
    {
        // Each axis takes the larger one-sided distance, floored at zero. For example, with a at X
        // 1920 and width 1920, and b at X 0 and width 1920, the terms are 0 and -3840, so touching
        // edges add nothing.
        long doLado = Math.Max(0L, Math.Max((long)a.X - (b.X + b.Width), (long)b.X - (a.X + a.Width)));
        long doTopo = Math.Max(0L, Math.Max((long)a.Y - (b.Y + b.Height), (long)b.Y - (a.Y + a.Height)));
        return doLado + doTopo;
    }

    /// <summary>
    /// The match order is GdiName (ignoring case) plus Nome, then GdiName alone, then Nome alone,
    /// then the leftmost output.
    /// </summary>
    public static SaidaDeVideo? Escolher(IReadOnlyList<SaidaDeVideo> outros, MonitorLembrado? lembrado)
    {
        if (outros.Count == 0) return null;
        if (lembrado is null) return outros[0];
        return outros.FirstOrDefault(s => string.Equals(s.GdiName, lembrado.GdiName, StringComparison.OrdinalIgnoreCase)
                                            && string.Equals(s.Nome, lembrado.Nome, StringComparison.Ordinal))
            ?? outros.FirstOrDefault(s => string.Equals(s.GdiName, lembrado.GdiName, StringComparison.OrdinalIgnoreCase))
            ?? outros.FirstOrDefault(s => string.Equals(s.Nome, lembrado.Nome, StringComparison.Ordinal))
            ?? outros[0];
    }

    public static AlvoDoMonitor Resolver(ScreenMode pedido, EscolhaDeModo? escolha,
        IReadOnlyList<SaidaDeVideo> saidas, MonitorLembrado? lembrado)
    {
        SaidaDeVideo? principal = Principal(saidas);
        // With no explicit choice, an Extend request means OutroMonitor and anything else means
        // Espelhar.
        if ((escolha ?? (pedido == ScreenMode.Extend ? EscolhaDeModo.OutroMonitor : EscolhaDeModo.Espelhar)) == EscolhaDeModo.Espelhar)
            return new AlvoDoMonitor(ScreenMode.Mirror, principal!, false);
        if (OutroMonitor(saidas, lembrado) is { } outro)
            return new AlvoDoMonitor(ScreenMode.Extend, outro, false);
        return new AlvoDoMonitor(ScreenMode.Mirror, principal!, true);
    }

    public static PixelRect Reposicionar(PixelRect janela, PixelRect origem, PixelRect destino)
    {
        // Size is capped to the destination and the offset from the source's corner is kept, then
        // clamped to fit. For example, window (3500,900,800,600) from (1920,0,1920,1080) to
        // (0,0,1280,720) gives x 1580, clamped to 480, and y 900, clamped to 120.
        int larg = Math.Min(janela.Width, destino.Width);
        int alt = Math.Min(janela.Height, destino.Height);
        int x = destino.X + (janela.X - origem.X);
        int y = destino.Y + (janela.Y - origem.Y);
        int esquerda = Math.Clamp(x, destino.X, destino.X + destino.Width - larg);
        int topo = Math.Clamp(y, destino.Y, destino.Y + destino.Height - alt);
        return new PixelRect(esquerda, topo, larg, alt);
    }
}
