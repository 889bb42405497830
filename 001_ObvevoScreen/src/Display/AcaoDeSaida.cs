namespace Obvevo.Screen.Display;

/// <summary>
/// Soma do que o monitor decide depois de enumerar as saídas.
/// </summary>
public abstract record AcaoDeSaida
{
    /// <summary>
    /// Private constructor: only the nested records below can derive.
    /// </summary>
    private AcaoDeSaida() { }

    public sealed record Nada : AcaoDeSaida;

    public sealed record LimitesMudaram(DecisaoDeSaida Nova) : AcaoDeSaida;

    public sealed record Trocar(DecisaoDeSaida Nova) : AcaoDeSaida;
}
