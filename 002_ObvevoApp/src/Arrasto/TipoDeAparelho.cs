namespace Obvevo.App.Arrasto;

/// <summary>Que desenho o aparelho ganha no palco do organizar (<see cref="GeometriaDoOrganizar.Medidas"/>).</summary>
public enum TipoDeAparelho
{
    Celular,
    Tablet,
    Notebook,
    DeMesa,
}
