using Obvevo.Core.Transfers;

namespace Obvevo.App.ViewModels;

/// Um arquivo de uma oferta recebida, com o tamanho em KB/MB/GB — <c>TransferItem.Tamanho</c> é o
/// mesmo formatador da lista de transferências.
public sealed class OfferedFileItem
{
    private readonly OfferedFile _arquivo;

    public OfferedFileItem(OfferedFile arquivo)
    {
        _arquivo = arquivo;
    }

    public string Name => _arquivo.Name;
    /// <summary>
    /// Same formatter as the transfer list, so sizes read alike in both places.
    /// </summary>
    public string SizeLabel => TransferItem.Tamanho(_arquivo.Size);
}
