using Obvevo.Core.Novidades;

namespace Obvevo.Core.Atualizacao;

/// <summary>
/// Resultado de uma busca por atualizações: o desfecho, o item escolhido do appcast
/// e as novidades desse item, quando houver.
/// </summary>
public sealed record ResultadoDaBusca(
    DesfechoDaBusca Desfecho,
    ItemDoAppcast? Item = null,
    IReadOnlyList<NovidadeDaVersao>? Novidades = null)
{
    /// <summary>
    /// Novidades do item escolhido, ou uma lista vazia quando <see cref="Novidades"/> é nulo.
    /// </summary>
    public IReadOnlyList<NovidadeDaVersao> NovidadesOuVazio =>
        Novidades ?? Array.Empty<NovidadeDaVersao>();
}

/// <summary>
/// Resultado do download do instalador: o desfecho e, quando houver, o caminho do arquivo baixado.
/// </summary>
public sealed record ResultadoDoDownload(DesfechoDoDownload Desfecho, string? Caminho = null);

/// <summary>Como terminou uma busca por atualizações.</summary>
public enum DesfechoDaBusca
{
    EstaAtualizado,
    VersaoNova,
    /// <summary>Há versão nova, mas ela pede um Windows mais novo que este.</summary>
    SistemaAntigo,
    Falhou,
}

/// <summary>Como terminou o download do instalador; só <see cref="Conferido"/> deixa arquivo.</summary>
public enum DesfechoDoDownload
{
    Conferido,
    Recusado,
    FalhaDeRede,
    FalhaNoDisco,
    TamanhoErrado,
    AssinaturaInvalida,
    VersaoDiferente,
}
