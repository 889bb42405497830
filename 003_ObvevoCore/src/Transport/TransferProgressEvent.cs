/*
 * Immutable record reporting a transfer's received and total byte counts and current file.
 */
namespace Obvevo.Core.Transport;

public sealed record TransferProgressEvent(
    string TransferId,
    string PeerName,
    long BytesReceived,
    long TotalBytes,
    string CurrentFile);
