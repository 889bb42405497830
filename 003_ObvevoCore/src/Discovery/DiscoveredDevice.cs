using System.Net;
using Obvevo.Core.Protocol;

namespace Obvevo.Core.Discovery;

/// <summary>
/// Um `_obvevo._tcp` heard out there: the TXT payload (what it SAYS that
/// it is, already `TxtRecord`-validated) plus where it is — the addresses and
/// port extracted from SRV/A. Emitted only once BOTH returned
/// (the two mDNS queries answer in different packets; the record goes out the
/// moment the second comes in).
/// </summary>
public sealed record DiscoveredDevice(
    DiscoveryRecord Record,
    String ServiceName,
    IReadOnlyList<IPAddress> Addresses,
    Int32 Port)
{
    /// <summary>Preferred address for connecting: IPv4 over IPv6 (even with multiple for the same NIC, IPv4 wins).</summary>
    public IPAddress? PreferredAddress =>
        Addresses.FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
        ?? Addresses.FirstOrDefault();
}
