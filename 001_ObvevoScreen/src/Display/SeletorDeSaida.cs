using Obvevo.Core.Screen.Api;
using Obvevo.Core.Screen.Protocol;

namespace Obvevo.Screen.Display;

/// <summary>Escolhe, entre as saídas do Windows, a principal, a de referência e a saída alvo.</summary>
public static class SeletorDeSaida
{
    /// <summary>
    /// Devolve a saída principal: a marcada como principal; senão a que está em (0,0); senão a primeira.
    /// </summary>
    public static SaidaDeVideo PrincipalDe(IReadOnlyList<SaidaDeVideo> saidas)
    {
        // An empty list yields null, and Resolver checks for that.
        var preferido = saidas.FirstOrDefault(s => s.Principal);
        if (preferido is null)
        {
            // sem marca de principal: a que está nas coordenadas (0,0)
            preferido = saidas.FirstOrDefault(s => s.Bounds.X == 0 && s.Bounds.Y == 0)
                        ?? saidas.FirstOrDefault();
        }
        return preferido;
    }

    /// <summary>
    /// Escolhe a saída de referência para o arrasto: a embutida que é principal; senão a embutida
    /// mais à esquerda e acima; senão a principal.
    /// </summary>
    public static SaidaDeVideo DoArrasto(IReadOnlyList<SaidaDeVideo> saidas)
        => saidas.FirstOrDefault(s => s.Embutida && s.Principal)
           ?? saidas.Where(s => s.Embutida).OrderBy(s => s.Bounds.X).ThenBy(s => s.Bounds.Y).FirstOrDefault()
           ?? PrincipalDe(saidas);

    /// <summary>Todas as saídas menos a principal, ordenadas por posição e nome GDI.</summary>
    public static IReadOnlyList<SaidaDeVideo> OutrasDe(IReadOnlyList<SaidaDeVideo> saidas)
    {
        var principal = PrincipalDe(saidas);
        // Reference comparison removes exactly the chosen instance. The GDI name breaks ties at
        // the same position, so the order is repeatable.
        return saidas.Where(s => !ReferenceEquals(s, principal))
                     .OrderBy(s => s.Bounds.X).ThenBy(s => s.Bounds.Y)
                     .ThenBy(s => s.GdiName, StringComparer.OrdinalIgnoreCase)
                     .ToArray();
    }

    /// <summary>
    /// Decide o modo e a saída para o modo pedido.
    /// Ordem: a saída lembrada, a saída em uso, a primeira outra saída; sem outra, a principal.
    /// </summary>
    public static DecisaoDeSaida Resolver(
        IReadOnlyList<SaidaDeVideo> saidas,
        ScreenMode querido,
        SaidaLembrada? lembrada = null,
        SaidaLembrada? atual = null)
    {
        var principal = PrincipalDe(saidas);
        // With no outputs at all, the decision is Mirror with no output.
        if (principal is null) { return new DecisaoDeSaida(querido, ScreenMode.Mirror, null, MotivoDaSaida.SemSaida, false); }

        // Mirror always uses the primary output, whatever is remembered.
        if (querido == ScreenMode.Mirror) { return new DecisaoDeSaida(querido, ScreenMode.Mirror, principal, MotivoDaSaida.Espelho, false); }

        var outras = OutrasDe(saidas);

        // 1) a saída lembrada, se ainda existe
        var casada = MaisParecida(outras, lembrada);
        if (casada is not null) { return new DecisaoDeSaida(querido, ScreenMode.Extend, casada, MotivoDaSaida.OutroMonitorLembrado, false); }

        // 2) a saída em uso agora
        var emUso = MaisParecida(outras, atual);
        if (emUso is not null) { return new DecisaoDeSaida(querido, ScreenMode.Extend, emUso, MotivoDaSaida.OutroMonitorAtual, false); }

        // This is the leftmost, then topmost, non-primary output.
        if (outras.Count > 0)   { return new DecisaoDeSaida(querido, ScreenMode.Extend, outras[0], MotivoDaSaida.OutroMonitor, false); }
        return new DecisaoDeSaida(querido, ScreenMode.Mirror, principal, MotivoDaSaida.EstenderSemOutroMonitor, false);
    }

    /// <summary>
    /// Reavalia a decisão atual diante das saídas de agora.<br/>
    /// Mesma saída (pela chave) e mesmo modo: nada muda, ou só os limites se os dados da saída mudaram;<br/>
    /// caso contrário, troca.
    /// </summary>
    public static AcaoDeSaida Reavaliar(DecisaoDeSaida atual, IReadOnlyList<SaidaDeVideo> saidas, SaidaLembrada? lembrada)
    {
        // The output in use counts only in Extend mode; in Mirror nothing is passed as current.
        var usada = atual.Modo == ScreenMode.Extend && atual.Saida is not null ? SaidaLembrada.De(atual.Saida) : null;
        var nova = Resolver(saidas, atual.Querido, lembrada, usada);

        // sem saída antes e depois: nada a fazer
        if (nova.Saida is null && atual.Saida is null) { return new AcaoDeSaida.Nada(); }

        // Same mode and same key keep the output. A change of mode or key, or a move to or from no
        // output, causes a switch.
        if (nova.Modo == atual.Modo && nova.Saida is not null && atual.Saida is not null
            && nova.Saida.Chave == atual.Saida.Chave)
        {
            // Equality over the whole value tells a bounds or data change apart from no change.
            return nova.Saida == atual.Saida ? new AcaoDeSaida.Nada() : new AcaoDeSaida.LimitesMudaram(nova);
        }
        return new AcaoDeSaida.Trocar(nova);
    }

    /// <summary>
    /// Diferença entre o antes e o depois de uma mudança nas saídas (tela plugada/desplugada, ajuste alterado).
    /// <para>Saídas são casadas pela chave: as que só existem depois entraram, as que só existem antes saíram.</para>
    /// </summary>
    public static MudancaDeSaidas Comparar(IReadOnlyList<SaidaDeVideo> antes, IReadOnlyList<SaidaDeVideo> depois)
    {
        // Grouping first keeps duplicate keys from making ToDictionary throw; the first output
        // with a key represents it.
        var porChaveAntes  = antes.GroupBy(s => s.Chave).ToDictionary(g => g.Key, g => g.First());
        var porChaveDepois = depois.GroupBy(s => s.Chave).ToDictionary(g => g.Key, g => g.First());

        var entraram    = depois.Where(s => !porChaveAntes.ContainsKey(s.Chave)).ToArray();
        var saíram      = antes.Where(s => !porChaveDepois.ContainsKey(s.Chave)).ToArray();
        // Each output is compared with the first earlier output that has the same key.
        var modificadas = depois.Where(s => porChaveAntes.TryGetValue(s.Chave, out var a) && a != s).ToArray();

        return new MudancaDeSaidas(antes, depois, entraram, saíram, modificadas);
    }

    /// <summary>A saída de maior afinidade com a lembrada; nenhuma se nenhuma tiver afinidade positiva.</summary>
    private static SaidaDeVideo? MaisParecida(IReadOnlyList<SaidaDeVideo> outras, SaidaLembrada? m)
    {
        if (m is null) { return null; }
        SaidaDeVideo? melhor = null;
        // Starting at zero requires a positive affinity. The strict comparison keeps the earlier
        // output on a tie.
        int pontos = 0;
        foreach (var s in outras)
        {
            var p = m.Afinidade(s);
            if (p > pontos) { melhor = s; pontos = p; }
        }
        return melhor;
    }
}
