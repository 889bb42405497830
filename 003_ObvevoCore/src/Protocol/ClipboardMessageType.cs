/*
 * Shared clipboard protocol constants: the image size cap, message type names and reason strings
 * for an unavailable clipboard.
 */
namespace Obvevo.Core.Protocol;

public static class ClipboardImage
{
    /// <summary>
    /// 32 × 1024 × 1024 = 33,554,432 bytes, that is 32 MiB.
    /// </summary>
    public const int MaxBytes = 32 * 1024 * 1024;
}

public static class ClipboardMessageType
{
    public const string Push = "clipboard.push";
    public const string Request = "clipboard.request";
    public const string Response = "clipboard.response";
    public const string Ack = "clipboard.ack";
}

public static class ClipboardUnavailableReasons
{
    public const string Unavailable = "unavailable";
    public const string Empty = "empty";
    public const string Denied = "denied";
    public const string UnsupportedContent = "unsupported_content";
}
