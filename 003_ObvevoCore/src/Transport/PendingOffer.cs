using Obvevo.Core.Transfers;

namespace Obvevo.Core.Transport;

/// <summary>
/// Oferta recebida do peer, esperando decisão do usuário. Chama-se
/// <see cref="Accept"/> pra aceitar ou
/// <see cref="Decline"/> pra recusar.
/// </summary>
public sealed class PendingOffer
{
    private readonly System.Action aceitar;
    private readonly System.Action<string> recusar;

    public PendingOffer(TransferOffer oferta, System.Action aceitar, System.Action<string> recusar)
    {
        this.aceitar = aceitar;
        this.recusar = recusar;
        Offer = oferta;
    }

    public TransferOffer Offer { get; }

    /// <summary>
    /// Each call invokes the stored callback again; nothing here stops Accept and Decline both
    /// running.
    /// </summary>
    public void Accept() => this.aceitar();
    /// <summary>
    /// The reason defaults to "declined" when the caller passes none, and is handed unchanged to
    /// the decline callback.
    /// </summary>
    public void Decline(string motivo = "declined") => this.recusar(motivo);
}
