namespace Obvevo.Core.Licensing;

// Um modelo de frase com um valor opcional que substitui o "%s".
public readonly record struct FraseMontavel(string Modelo, string? Valor = null)
{
    /// <summary>
    /// The template is a parameter, so any template can be filled with this Valor. Without Valor, a
    /// "%s" stays in the text as is.
    /// </summary>
    public string Montar(string modelo)
        => Valor is not null ? modelo.Replace("%s", Valor, StringComparison.Ordinal) : modelo;

    public override string ToString() => Montar(Modelo);
}
