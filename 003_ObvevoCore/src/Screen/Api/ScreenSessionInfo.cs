/*
 * Immutable value record describing a screen session's device, display name, transport kind and
 * mode.
 */
using Obvevo.Core.Screen.Protocol;

namespace Obvevo.Core.Screen.Api;

public sealed record ScreenSessionInfo(
    string DeviceId,
    string DisplayName,
    ScreenTransportKind Transport,
    ScreenMode Mode);
