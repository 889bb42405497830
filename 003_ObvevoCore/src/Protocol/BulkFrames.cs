namespace Obvevo.Core.Protocol;

/// <summary>
/// Um pedaço de arquivo,
/// <code>
/// u32 fileIndex · u64 offset · bytes[...]
/// </code>
/// </summary>
public readonly record struct BulkChunk(int FileIndex, long Offset, byte[] Bytes);

/// <summary>Violação de contrato da remessa.</summary>
public sealed class TransferException(string message) : Exception(message);
