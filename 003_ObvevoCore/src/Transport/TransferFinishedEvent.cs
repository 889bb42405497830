/*
 * Immutable record of a finished transfer, with its id, peer name and one receipt per file.
 */
namespace Obvevo.Core.Transport;

using Obvevo.Core.Transfers;

public sealed record TransferFinishedEvent(
    string TransferId,
    string PeerName,
    IReadOnlyList<FileReceipt> Receipts);
