/*
 * Closed set of failure cases, each a nested record carrying its own details.
 */
namespace Obvevo.Core.Screen.Api;

public abstract record ScreenFailure
{
    /// <summary>
    /// Private, so only the nested records can derive from this type.
    /// </summary>
    private ScreenFailure() { }

    public sealed record ExtendUnavailable(string? DeviceId = null) : ScreenFailure;

    public sealed record Busy(string DisplayName) : ScreenFailure;

    public sealed record TabletOutdated : ScreenFailure;

    public sealed record Internal(string Text) : ScreenFailure;
}
