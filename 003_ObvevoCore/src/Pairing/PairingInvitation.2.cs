namespace Obvevo.Core.Pairing;

/// <summary>
/// Um convite de pareamento — o que o QR carrega e o que o motor mantém até o cliente usar ou o tempo vencer.
/// </summary>
/// <remarks>
/// Guarda o TOKEN (o secret do pareamento, usado na prova de posse), não uma chave de sessão.
/// </remarks>
public sealed record PairingInvitation(
    int ProtocolVersion,
    /// <summary>ULID do SERVIDOR (a base que dá o convite). 26 chars.</summary>
    string DeviceId,
    /// <summary>Fingerprint do cert do servidor, 32 bytes.</summary>
    byte[] Fingerprint,
    /// <summary>32 bytes aleatórios — o secret do pareamento.</summary>
    byte[] Token,
    string? DisplayName,
    string? Address,
    int? Port,
    DateTimeOffset CreatedAt)
{
    /// <summary>Dois minutos de relógio de parede.</summary>
    public static readonly TimeSpan Ttl = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Strictly greater than: exactly 2 minutes after CreatedAt the invitation is still valid.
    /// </summary>
    public bool IsExpired(DateTimeOffset? agora = null) =>
        (agora ?? DateTimeOffset.UtcNow) - CreatedAt > Ttl;

    /// <summary>
    /// Clamped at zero, so an expired invitation reports no time left rather than a negative span.
    /// </summary>
    public TimeSpan Remaining(DateTimeOffset? agora = null)
    {
        var falta = Ttl - ((agora ?? DateTimeOffset.UtcNow) - CreatedAt);
        return falta < TimeSpan.Zero ? TimeSpan.Zero : falta;
    }
}
