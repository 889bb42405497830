namespace Obvevo.App.ViewModels;

/// <summary>O idioma que a pessoa pediu nos Ajustes: seguir o Windows, português ou inglês.</summary>
public enum EscolhaDeIdioma
{
    Sistema,
    Portugues,
    Ingles,
}
