/*
 * Holds one file's index, saved name, path, byte count and outcome.
 */
namespace Obvevo.Core.Transfers;

public sealed record FileReceipt(int FileIndex, string SavedAs, string Path, long Bytes, FileOutcome Outcome);
