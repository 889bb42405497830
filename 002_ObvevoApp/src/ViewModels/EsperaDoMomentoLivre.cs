using Obvevo.Core.Atualizacao;

namespace Obvevo.App.ViewModels;

/// <summary>
/// Conta há quanto tempo o app está livre: diz sim quando nada ficou em andamento durante toda
/// a folga da agenda (<see cref="AgendaDaAtualizacao.FolgaParaInstalar"/>).
/// </summary>
internal sealed class EsperaDoMomentoLivre
{
    private TimeSpan? _livreDesde;

    /// <summary>A folga volta a contar do zero na próxima conferência livre.</summary>
    public void Recomecar() => _livreDesde = null;

    public bool Conferir(AndamentoDoApp andamento, TimeSpan agora)
    {
        if (!andamento.Livre)
        {
            _livreDesde = null;
            return false;
        }
        _livreDesde ??= agora;
        return agora - _livreDesde.Value >= AgendaDaAtualizacao.FolgaParaInstalar;
    }
}
