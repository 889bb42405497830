namespace Obvevo.Core.Transport;

/// <summary>
/// Truncated tells the receiver that Text may hold only part of the peer's clipboard.
/// </summary>
public sealed record ClipboardReceivedEvent(
    string DeviceId,
    string PeerName,
    string Text,
    bool Truncated);

/// <summary>
/// Pedido de clipboard vindo de um peer. Quem subscrever
/// pode chamar <see cref="Respond"/> com o texto do próprio clipboard
/// ou <see cref="Decline"/>.
/// </summary>
public sealed class PendingClipboardRequest
{
    private readonly System.Action<string> responder;
    private readonly System.Action<string> recusar;

    public PendingClipboardRequest(
        string deviceId,
        string peerName,
        System.Action<string> responder,
        System.Action<string> recusar)
    {
        this.responder = responder;
        this.recusar = recusar;
        DeviceId = deviceId;
        PeerName = peerName;
    }

    public string DeviceId { get; }
    public string PeerName { get; }

    /// <summary>
    /// The text is passed straight to the responder callback; any size limit or truncation happens
    /// inside that callback, not here.
    /// </summary>
    public void Respond(string texto) => this.responder(texto);
    /// <summary>
    /// The reason has no default here, so callers must always supply one.
    /// </summary>
    public void Decline(string motivo) => this.recusar(motivo);
}
