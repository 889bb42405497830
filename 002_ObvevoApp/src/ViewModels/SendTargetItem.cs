namespace Obvevo.App.ViewModels;

/// One target on the Send screen.
public sealed record SendTargetItem(string DeviceId, string DisplayName);
