namespace Obvevo.Core.Transfers;

/// <summary>
/// <c>file_xfer_receipt</c> for one file in a multi-file offer: where it ended up
/// and how it went.
/// </summary>
/// <param name="FileIndex">Which file this is in the offer (0-based).</param>
/// <param name="SavedAs">The filename it was actually saved under (may differ from the offered name).</param>
/// <param name="Path">Full path it was written to.</param>
/// <param name="Bytes">Bytes written.</param>
/// <param name="Outcome">How that file's transfer ended.</param>
public sealed record FileReceipt(int FileIndex, string SavedAs, string Path, long Bytes, FileOutcome Outcome);
