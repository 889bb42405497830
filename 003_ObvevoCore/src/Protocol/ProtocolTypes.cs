/*
 * Core protocol vocabulary: device platforms, error code strings, frame types, message type names
 * for notifications and sessions, pairing failure strings and the service role.
 */
namespace Obvevo.Core.Protocol;

/// <summary>
/// Unknown is 0, so a default DevicePlatform reads as Unknown rather than a real platform.
/// </summary>
public enum DevicePlatform
{
    Unknown,
    MacOs,
    Windows,
    Ios,
    Android,
    Linux,
    ChromeOs,
}

public static class ErrorCodes
{
    public const string UnsupportedVersion = "unsupported_version";
    public const string UnsupportedType = "unsupported_type";
    public const string Malformed = "malformed";
    public const string Unauthorized = "unauthorized";
    public const string NotPaired = "not_paired";
    public const string PairingClosed = "pairing_closed";
    public const string PairingInvalidProof = "pairing_invalid_proof";
    public const string RateLimited = "rate_limited";
    public const string PermissionDenied = "permission_denied";
    public const string Internal = "internal";
}

/// <summary>
/// Backed by a byte with values 1 to 4, so a zero byte matches no member, and casting any other
/// byte still yields a FrameType without an error.
/// </summary>
public enum FrameType : byte
{
    Control = 1,
    Bulk = 2,
    Ping = 3,
    Pong = 4,
}

public static class NotificationMessageType
{
    public const string Mirror = "notification.mirror";
    public const string Removed = "notification.removed";
}

/// <summary>
/// UnsupportedVersion here has the same text as ErrorCodes.UnsupportedVersion.
/// </summary>
public static class PairFailureReasons
{
    public const string WindowClosed = "window_closed";
    public const string InvalidProof = "invalid_proof";
    public const string TooManyAttempts = "too_many_attempts";
    public const string RejectedByUser = "rejected_by_user";
    public const string UnsupportedMethod = "unsupported_method";
    public const string UnsupportedVersion = "unsupported_version";
}

public enum ServiceRole
{
    Host,
    Peer,
}

public static class SessionMessageType
{
    public const string Rename = "session.rename";
}
