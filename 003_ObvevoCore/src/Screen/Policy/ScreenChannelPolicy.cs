/*
 * Decides whether an incoming screen channel is accepted, checking in a fixed order. It checks the
 * declared device ID against the certificate, then pairing, then local hosting, then an optional
 * invite token. Without a token, the origin picks loopback or consent authorization.
 */
using Obvevo.Core.Identity;
using Obvevo.Core.Protocol;
using Obvevo.Core.Screen.Api;
namespace Obvevo.Core.Screen.Policy;
public static class ScreenChannelPolicy
{
    /// <summary>
    /// Fingerprints shorter than 16 bytes never match, so DeviceId.FromFingerprint only sees at
    /// least 16 bytes.
    /// </summary>
    public static bool DeclaredDeviceIdMatches(string? declared, ReadOnlySpan<byte> fingerprint)
        => declared is not null && fingerprint.Length >= 16
           && string.Equals(declared, DeviceId.FromFingerprint(fingerprint), StringComparison.Ordinal);
    public static ScreenChannelDecision Authorize(
        string? declaredDeviceId, ReadOnlySpan<byte> fingerprint,
        TrustedPeer? peer, bool hostsScreen, string? screenToken,
        ConnectionOrigin origin,
        Func<string, string, Guid?> consumeToken)
    {
        if (!DeclaredDeviceIdMatches(declaredDeviceId, fingerprint))
            return new ScreenChannelDecision.Refuse("unauthorized", "deviceId não confere com o certificado");
        if (peer is null) return new ScreenChannelDecision.Refuse("not_paired", "aparelho não pareado");
        if (!hostsScreen) return new ScreenChannelDecision.Refuse("unsupported_type", "este computador não é monitor");
        if (screenToken is not null)
        {
            // A malformed token is refused without calling consumeToken, so it cannot use up a
            // stored invite. The ! holds because the first check already rejected a null ID.
            var id = Protocol.ScreenFormats.IsScreenToken(screenToken) ? consumeToken(screenToken, declaredDeviceId!) : null;
            return id is { } screenId
                ? new ScreenChannelDecision.Accept(new ScreenAuthorization.Invite(screenId))
                : new ScreenChannelDecision.Refuse("unauthorized", "convite inválido ou vencido");
        }
        return new ScreenChannelDecision.Accept(origin is ConnectionOrigin.Loopback
            ? new ScreenAuthorization.Loopback()
            : new ScreenAuthorization.NeedsConsent());
    }
}
