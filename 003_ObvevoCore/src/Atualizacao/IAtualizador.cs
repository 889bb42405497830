using Obvevo.Core.Novidades;

namespace Obvevo.Core.Atualizacao;

/// <summary>O que o app usa do <see cref="Atualizador"/>: buscar, baixar e limpar.</summary>
public interface IAtualizador
{
    VersaoDeMarketing Atual { get; }

    string LogDoInstalador { get; }

    Task<ResultadoDaBusca> ProcurarAsync(CancellationToken ct = default);

    Task<ResultadoDoDownload> BaixarAsync(ItemDoAppcast item, IProgress<double>? progresso = null, CancellationToken ct = default);

    void Limpar();
}
