namespace Obvevo.Core.Transfers;

/// <summary>One file in an offer as the recipient sees it.</summary>
/// <param name="Name">The offered filename.</param>
/// <param name="Size">Length in bytes.</param>
/// <param name="MimeType">The MIME type the sender labels it as.</param>
/// <param name="Sha256">The SHA-256 the sender declares for the file.</param>
public sealed record OfferedFile(string Name, long Size, string MimeType, string Sha256);
