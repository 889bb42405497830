namespace Obvevo.App.Arrasto;

/// <summary>Onde um aparelho cai no palco do organizar: numa borda do PC ou na bandeja, sem borda.</summary>
public enum ZonaDoOrganizar
{
    Esquerda,
    Direita,
    EmCima,
    Embaixo,
    SemBorda,
}
