using System.Collections.Generic;

namespace Obvevo.Screen.Display;

/// <summary>
/// O que a enumeração achou depois de mexer.
/// </summary>
public sealed record MudancaDeSaidas(
    IReadOnlyList<SaidaDeVideo> Antes,
    IReadOnlyList<SaidaDeVideo> Depois,
    IReadOnlyList<SaidaDeVideo> Ligadas,
    IReadOnlyList<SaidaDeVideo> Desligadas,
    IReadOnlyList<SaidaDeVideo> Alteradas);
