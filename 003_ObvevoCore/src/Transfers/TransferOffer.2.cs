/*
 * A named peer's offered transfer, listing files with size, MIME type and Sha256, plus TotalBytes.
 */
namespace Obvevo.Core.Transfers;

public sealed record TransferOffer(
    string TransferId,
    string PeerName,
    IReadOnlyList<OfferedFile> Files,
    long TotalBytes);

public sealed record OfferedFile(string Name, long Size, string MimeType, string Sha256);
