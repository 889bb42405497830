using Obvevo.Core.Screen.Api;

namespace Obvevo.Core.Screen.Policy;

/// <summary>Veredicto de uma ligação ao servidor da espelhagem.</summary>
public abstract record ScreenChannelDecision
{
    /// <summary>
    /// The private constructor means Accept and Refuse are the only possible verdicts.
    /// </summary>
    private ScreenChannelDecision()
    {
    }

    /// <summary>Ligação em vigor, com a autorização que firmou (<see cref="Api.ScreenAuthorization"/>).</summary>
    public sealed record Accept(Api.ScreenAuthorization Authorization) : ScreenChannelDecision;

    /// <summary>Ligação recusada; <c>Code</c> é o do aviso do protocolo.</summary>
    public sealed record Refuse(string Code, string Message) : ScreenChannelDecision;
}

/// <summary>
/// O caminho da espelhagem entre as ligações, onde o que vale escrever de um
/// jeito só é escrito de um jeito só.
/// </summary>
public static class ScreenChannelPolicy
{
    /// <summary>
    /// Confere o <c>deviceId</c> declarado com o da impressão digital do
    /// certificado, como o computador confere a todo par (<c>ServerPeer</c>).
    /// Sem isto duas coisas podem acontecer: (1) o aviso "já em uso" do alvo
    /// declara um id errado, que é como o aparelho legítimo se perde da
    /// sessão que ele próprio abriu, e (2) token e mensagem saem sem batida,
    /// o que libera quem adivinhar um token QUICK a mirar um alvo que o
    /// emissor escolheu ter.
    /// </summary>
    public static bool DeclaredDeviceIdMatches(string? declared, ReadOnlySpan<byte> fingerprint) =>
        declared is not null && fingerprint.Length >= 16
            && string.Equals(declared, Obvevo.Core.Protocol.DeviceId.FromFingerprint(fingerprint), StringComparison.Ordinal);

    /// <summary>
    /// Autoriza o <c>screen-hello</c>: confere o <c>deviceId</c> declarado com
    /// o certificado, exige aparelho pareado e que este computador sirva de
    /// monitor.
    ///
    /// Com <c>screenToken</c>, o convite é gasto por <c>consumeToken</c>, que
    /// recebe o token e o <c>deviceId</c> declarado e devolve o id da sessão;
    /// convite inválido ou vencido é recusado. Sem convite, a origem
    /// <see cref="Policy.ConnectionOrigin.Loopback"/> sai com
    /// <see cref="ScreenAuthorization.Loopback"/> e as demais, como
    /// <see cref="Policy.ConnectionOrigin.Network"/>, com
    /// <see cref="ScreenAuthorization.NeedsConsent"/>.
    /// </summary>
    public static ScreenChannelDecision Authorize(
        string? declaredDeviceId,
        ReadOnlySpan<byte> fingerprint,
        Identity.TrustedPeer? peer,
        bool hostsScreen,
        string? screenToken,
        Policy.ConnectionOrigin origin,
        Func<string, string, Guid?> consumeToken)
    {
        // The identity check comes first. Pairing and token checks then always run against the
        // certificate's id and never against an unchecked declared one.
        if (!DeclaredDeviceIdMatches(declaredDeviceId, fingerprint))
            return new ScreenChannelDecision.Refuse("unauthorized",
                "deviceId não confere com o certificado");
        // A device with no pairing record is refused before any token is looked at, so an invite
        // never substitutes for pairing.
        if (peer is null)
            return new ScreenChannelDecision.Refuse("not_paired", "aparelho não pareado");
        // This check is independent of the device, so it comes after the identity checks. A
        // non-monitor computer refuses even valid invites.
        if (!hostsScreen)
            return new ScreenChannelDecision.Refuse("unsupported_type",
                "este computador não é monitor");

        // When a token is present, only that token decides the outcome. A bad token is refused and
        // never falls back to the origin-based path below.
        if (screenToken is not null)
        {
            // A malformed token is refused without reaching consumeToken, so it spends nothing.
            // The null-forgiving operator holds because DeclaredDeviceIdMatches already rejected
            // null.
            var s = Protocol.ScreenFormats.IsScreenToken(screenToken)
                ? consumeToken(screenToken, declaredDeviceId!) : null;
            return s is Guid token
                ? new ScreenChannelDecision.Accept(new ScreenAuthorization.Invite(token))
                : new ScreenChannelDecision.Refuse("unauthorized",
                    "convite inválido ou vencido");
        }

        // This path is reached only without a token. Loopback is accepted directly, while every
        // other origin needs consent.
        var accept = origin is Policy.ConnectionOrigin.Loopback
            ? new ScreenChannelDecision.Accept(new ScreenAuthorization.Loopback())
            : new ScreenChannelDecision.Accept(new ScreenAuthorization.NeedsConsent());
        return accept;
    }
}
