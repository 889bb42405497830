/*
 * Exception that carries a screen-invite failure kind and a device id, which may be null.
 */
namespace Obvevo.Core.Transport;

public sealed class ScreenInviteException : Exception
{
    public ScreenInviteFailure Failure { get; }

    public string? DeviceId { get; }
}
