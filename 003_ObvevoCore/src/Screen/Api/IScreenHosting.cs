/*
 * Contract for accepting screen channels over an already established TLS stream, plus leftover
 * bytes, and reporting events.
 */
namespace Obvevo.Core.Screen.Api;
using Obvevo.Core.Screen.Protocol;

public interface IScreenHosting
{
    bool Enabled { get; }
    Task AcceptAsync(ScreenChannelOffer offer, Stream tls, ReadOnlyMemory<byte> leftover, CancellationToken ct);
    event Action<ScreenEvent>? Event;
    bool SupportsUsbmux => false;
}
