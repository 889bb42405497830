/*
 * Immutable value record describing a peer device by ID, display name and screen transport kind.
 */
namespace Obvevo.Core.Screen.Api;

public sealed record PeerInfo(string DeviceId, string DisplayName, ScreenTransportKind Transport);
