namespace Obvevo.App.Arrasto;

/// <summary>
/// A leitura das telas para as faixas da borda, num lugar só: guarda o último conjunto lido e,
/// a cada leitura nova, avisa quem precisa das paredes.
/// </summary>
public sealed class TelasDasFaixas
{
    private readonly Action<ConjuntoDeTelas> _lidas;
    private ConjuntoDeTelas? _conjunto;

    /// <param name="lidas">Recebe cada conjunto lido de novo.</param>
    public TelasDasFaixas(Action<ConjuntoDeTelas> lidas) => _lidas = lidas;

    /// <summary>
    /// O conjunto de telas: o guardado, ou lido de novo quando ainda não há um ou
    /// <paramref name="releTela"/> pede. Sem <paramref name="podeLer"/> fica o guardado.
    /// </summary>
    public ConjuntoDeTelas? Ler(Func<ConjuntoDeTelas?> ler, bool podeLer, bool releTela)
    {
        if (!podeLer || (_conjunto is not null && !releTela))
            return _conjunto;
        _conjunto = ler();
        if (_conjunto is not null)
            _lidas(_conjunto);
        return _conjunto;
    }
}
