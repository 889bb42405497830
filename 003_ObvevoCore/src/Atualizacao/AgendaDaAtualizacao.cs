using System;
using Obvevo.Core.Novidades;

namespace Obvevo.Core.Atualizacao;

/// <summary>
/// O que a busca faz com o feed depois de lido, e com que frequência.
/// Uma versão que não se instala não anuncia nada, e a que o usuário pulou não
/// é anunciada de novo.
/// </summary>
public static class AgendaDaAtualizacao
{
    /// <summary>A primeira busca, depois da abertura do app.</summary>
    public static readonly TimeSpan PrimeiraBusca = TimeSpan.FromSeconds(30);

    /// <summary>Uma por dia.</summary>
    public static readonly TimeSpan Intervalo = TimeSpan.FromHours(24);

    /// <summary>De quanto em quanto tempo se confere se chegou um momento livre.</summary>
    public static readonly TimeSpan ConferenciaDoMomentoLivre = TimeSpan.FromSeconds(15);

    public static readonly TimeSpan FolgaParaInstalar = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Anuncia uma versão nova que se instala neste sistema e que o usuário não pulou.
    /// </summary>
    public static bool DeveAvisar(DesfechoDaBusca desfecho, ItemDoAppcast item, string pulada) =>
        desfecho == DesfechoDaBusca.VersaoNova && item != null && !EPulada(item.Versao, pulada);

    /// <summary>
    /// When the stored skipped text does not parse as a version, nothing counts as skipped and the
    /// version is announced.
    /// </summary>
    public static bool EPulada(VersaoDeMarketing versao, string pulada) =>
        VersaoDeMarketing.TentarLer(pulada, out var v) && v == versao;
}
