using Obvevo.Core.Transfers;

namespace Obvevo.App.ViewModels;

/// Um arquivo dentro da prévia, à chegada de um aviso: nome e tamanho. A foto que acompanha a
/// linha, quando vale, é desenhada pela própria casca.
public sealed class OfferedFileItem
{
    private readonly OfferedFile _arquivo;

    public OfferedFileItem(OfferedFile arquivo) => _arquivo = arquivo;

    public string Name => _arquivo.Name;

    /// <summary>
    /// Uses the same 1024-based labels as transfers, so 2048 bytes reads "2 KB".
    /// </summary>
    public string SizeLabel => TransferItem.Tamanho(_arquivo.Size);
}
