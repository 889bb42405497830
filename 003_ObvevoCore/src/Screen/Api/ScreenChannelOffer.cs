using Obvevo.Core.Identity;
using Obvevo.Core.Screen.Protocol;

namespace Obvevo.Core.Screen.Api;

/// <summary>
/// Closed set of authorisation kinds: the private constructor means only the three nested records
/// can derive, so a switch over them is exhaustive.
/// </summary>
public abstract record ScreenAuthorization
{
    /// <summary>
    /// Private so no type outside this record can add a new authorisation kind.
    /// </summary>
    private ScreenAuthorization()
    {
    }

    /// <summary>No prior approval; the host may surface a consent prompt.</summary>
    public sealed record NeedsConsent : ScreenAuthorization;

    /// <summary>Pre-approved per-peer grant; no prompt.</summary>
    public sealed record Invite(Guid ScreenId) : ScreenAuthorization;

    /// <summary>Loopback offer.</summary>
    public sealed record Loopback : ScreenAuthorization;
}

/// <summary>
/// A trusted peer's request to open a mirror stream.
/// </summary>
public sealed record ScreenChannelOffer(
    TrustedPeer Peer,
    ScreenTransportKind Transport,
    int? LoopbackRemotePort,
    ScreenAuthorization Authorization,
    IReadOnlyList<string> Capabilities);
