namespace Obvevo.Core.Transport;

/// <summary>
/// Pedido de pareamento recebido de um peer, esperando o usuário
/// confirmar (aceita o código curto) ou recusar.
/// </summary>
public sealed class PendingPairRequest
{
    private readonly System.Action aceitar;
    private readonly System.Action recusar;

    /// <summary>
    /// Callbacks and values are stored as given, with no null checks, so a null callback only fails
    /// when Accept or Decline is called.
    /// </summary>
    public PendingPairRequest(
        string deviceId,
        string displayName,
        string platform,
        string fingerprintHex,
        string code,
        System.Action aceitar,
        System.Action recusar)
    {
        this.aceitar = aceitar;
        this.recusar = recusar;
        DeviceId = deviceId;
        DisplayName = displayName;
        Platform = platform;
        FingerprintHex = fingerprintHex;
        Code = code;
    }

    public string DeviceId { get; }
    public string DisplayName { get; }
    public string Platform { get; }
    public string FingerprintHex { get; }
    /// <summary>
    /// Short code the user compares and confirms before Accept; it is carried here, not checked.
    /// </summary>
    public string Code { get; }

    public void Accept() => this.aceitar();
    /// <summary>
    /// Unlike the offer and clipboard types, declining a pair request carries no reason string.
    /// </summary>
    public void Decline() => this.recusar();
}
