/*
 * Builds the `--list-outputs` report as a string, one line at a time. It starts with a summary
 * line and then gives detail lines for each output: geometry, scale, refresh, physical size and
 * EDID. Next it shows what SeletorDeSaida resolves for Mirror and Extend requests and for the drag
 * rule, then adds any extra diagnostic lines.
 */
using System.Globalization;
using System.Text;
using Obvevo.Core.Screen.Protocol;

namespace Obvevo.Screen.Display;

/// <summary>
/// Texto diagnóstico das saídas de vídeo para `--list-outputs`: o que o
/// Windows expõe e, principalmente, o que o encoder passaria a
/// <em>enxergar</em> em cada modo. Exportado em string — a classe não sabe
/// nada de console, para poder ser testada.
/// </summary>
public static class RelatorioDeSaidas
{
    public static string Texto(
        IReadOnlyList<SaidaDeVideo> saidas,
        IEnumerable<string>? diagnostico = null)
    {
        // Invariant culture applies only to the values formatted with it, so refresh rates like
        // 59.94 print with a dot on any system locale.
        var cultura = CultureInfo.InvariantCulture;
        var r = new StringBuilder();
        // An empty list still prints a summary line, with "-" when no main output is found.
        r.AppendLine(
            $"saidas={saidas.Count} principal={SeletorDeSaida.PrincipalDe(saidas)?.GdiName ?? "-"} " +
            $"outras={SeletorDeSaida.OutrasDe(saidas).Count}");

        foreach (var s in saidas)
        {
            var b = s.Bounds;
            r.AppendLine(
                $"- {s.GdiName} \"{s.Nome}\" {(s.Principal ? "PRINCIPAL" : "outra")} " +
                $"desktop=({b.X},{b.Y}) {b.Width}x{b.Height} escala={s.EscalaPercent}% " +
                $"hz={s.HzAtual?.ToString("0.##", cultura) ?? "?"} rotacao={s.RotacaoGraus} " +
                $"conexao={s.Conexao ?? "?"} adaptador=\"{s.Adaptador}\" luid={s.AdaptadorLuid:X16}");
            r.AppendLine($"    chave={s.Chave}");
            // Physical size comes from TamanhoFisico.De, and its Fonte is printed so the size's
            // origin can be checked.
            var fis = TamanhoFisico.De(s);
            r.AppendLine(
                $"    fisico={fis.LarguraMm:0.#}x{fis.AlturaMm:0.#}mm fonte={fis.Fonte} " +
                $"embutida={(s.Embutida ? "sim" : "não")} dpiBruto={s.DpiBruto?.ToString(cultura) ?? "-"}");
            // Outputs without EDID still get a line, "edid -", so every output has the same number
            // of detail lines.
            if (s.Edid is { } e)
                r.AppendLine(
                    $"    edid fabricante={e.Fabricante} produto={e.Produto:X4} serial={e.Serial:X8} " +
                    $"serialTexto={e.SerialTexto ?? "-"} nome={e.Nome ?? "-"} tamanho={e.LarguraCm}x{e.AlturaCm}cm " +
                    $"descritor={e.LarguraMm}x{e.AlturaMm}mm ano={e.AnoDeFabricacao?.ToString(cultura) ?? "-"} " +
                    $"nativo={e.NativoLargura}x{e.NativoAltura} checksum={(e.ChecksumOk ? "ok" : "não")}");
            else
                r.AppendLine("    edid -");
        }

        foreach (var pedido in new[] { ScreenMode.Mirror, ScreenMode.Extend })
        {
            // Each requested mode is resolved against the same list, and the printed line pairs
            // the request with the mode the selector actually returns.
            var d = SeletorDeSaida.Resolver(saidas, pedido, null, null);
            r.AppendLine(
                $"regra pedido={ScreenWireNames.Of(pedido)} -> session.mode={ScreenWireNames.Of(d.Modo)} " +
                $"saida={d.Saida?.GdiName ?? "-"} motivo={d.Motivo} rebaixada={d.Rebaixada}");
        }

        r.AppendLine($"regra arrasto -> saida={SeletorDeSaida.DoArrasto(saidas)?.GdiName ?? "-"}");

        // A null diagnostico falls back to an empty collection, so no diag lines are written.
        foreach (var d in diagnostico ?? [])
            r.AppendLine($"diag {d}");
        return r.ToString();
    }
}
