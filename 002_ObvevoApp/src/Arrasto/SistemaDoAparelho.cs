namespace Obvevo.App.Arrasto;

/// <summary>O sistema que o aparelho roda, pela marca desenhada nele (<see cref="GeometriaDoOrganizar.SistemaDe"/>).</summary>
public enum SistemaDoAparelho
{
    Android,
    Apple,
    Windows,
}
