namespace Obvevo.Core.Pairing;

/// Convite que o lado A publica para o lado B parear. O `Token` é o pre-shared usado
/// no handshake autenticado pelo token (PROTOCOL §4.6); `Fingerprint` é a identidade TLS
/// esperada do lado A, lida do certificado pinado.
public sealed record PairingInvitation(
    int ProtocolVersion,
    string DeviceId,
    byte[] Fingerprint,
    byte[] Token,
    string DisplayName,
    string? Address,
    int? Port,
    DateTimeOffset CreatedAt)
{
    /// TTL curto para o convite ser válido no handshake (PROTOCOL §2.2 / §4.6).
    public static readonly TimeSpan Ttl = TimeSpan.FromSeconds(120);

    /// <see langword="true"/> se o convite já passou do TTL em relação ao `agora` informado.
    public bool IsExpired(DateTimeOffset? agora = null) =>
        ((agora ?? DateTimeOffset.UtcNow) - this.CreatedAt) > Ttl;

    /// Tempo restante até expirar; `TimeSpan.Zero` se já passou.
    public TimeSpan Remaining(DateTimeOffset? agora = null)
    {
        // Example: created 90 s ago, 30 s remain. At exactly 120 s this returns zero while
        // IsExpired is still false, because IsExpired uses a strict comparison.
        var restante = Ttl - ((agora ?? DateTimeOffset.UtcNow) - this.CreatedAt);
        return restante < TimeSpan.Zero ? TimeSpan.Zero : restante;
    }
}
