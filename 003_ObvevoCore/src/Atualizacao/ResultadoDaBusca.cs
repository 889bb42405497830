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
