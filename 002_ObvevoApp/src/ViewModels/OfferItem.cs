/*
 * Presents a PendingOffer in a list. PeerName starts from the offer's sender name and can only
 * change through Renomear. Summary and size are recomputed from the offer on every read.
 */
using Obvevo.Core.Transfers;
using Obvevo.Core.Transport;

namespace Obvevo.App.ViewModels;

public sealed class OfferItem
{
    public OfferItem(PendingOffer pendente)
    {
        Pending = pendente;
        PeerName = pendente.Offer.PeerName;
    }

    public PendingOffer Pending { get; }

    public string PeerName { get; private set; }

    public bool Renomear(string deviceId, string nome)
    {
        // Returns true only when the offer came from deviceId and the new name actually differs.
        // Otherwise nothing changes.
        if (Pending.Offer.FromDeviceId != deviceId || PeerName == nome) return false;
        PeerName = nome;
        return true;
    }

    public string Summary => Resumo(Pending.Offer);

    /// O resumo de uma oferta pelo nome do ponto dela.
    public static string Resumo(TransferOffer oferta)
        => oferta.Files.Count == 1 ? oferta.Files[0].Name : $"{oferta.Files.Count} arquivos";

    public string SizeLabel => TransferItem.Tamanho(Pending.Offer.TotalBytes);
}
