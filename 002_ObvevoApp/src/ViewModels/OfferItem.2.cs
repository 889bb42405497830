/*
 * Shows a pending offer with the peer name, a summary that is the file name for a single file or a
 * count otherwise, and the total size formatted by TransferItem.Tamanho.
 */
using Obvevo.Core.Transport;

namespace Obvevo.App.ViewModels;

/// Uma oferta de arquivos recebida, esperando aceite ou recusa.
public sealed class OfferItem
{
    public OfferItem(PendingOffer pendente)
    {
        Pending = pendente;
    }

    public PendingOffer Pending { get; }

    public string PeerName => Pending.Offer.PeerName;

    public string Summary => Pending.Offer.Files.Count == 1
        ? Pending.Offer.Files[0].Name
        : $"{Pending.Offer.Files.Count} arquivos";

    public string SizeLabel => TransferItem.Tamanho(Pending.Offer.TotalBytes);
}
