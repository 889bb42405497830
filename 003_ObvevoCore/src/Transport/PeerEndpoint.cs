/*
 * Immutable host and port pair, compared by value as a record.
 */
using System.Net.Sockets;

namespace Obvevo.Core.Transport;

public sealed record PeerEndpoint(string Host, int Port);
