/*
 * Outcome enums for pairing, certificate pinning and screen invites; Accepted is 0, so it is the
 * PairOutcome default.
 */
namespace Obvevo.Core.Transport;

public enum PairOutcome
{
    Accepted,
    Declined,
    Unsupported,
    Unreachable,
}

public enum PinningFailure
{
    NoCertificate,
    FingerprintMismatch,
}

public enum ScreenInviteFailure
{
    NotScreenHost,
    NoSession,
    PeerNotScreenClient,
}
