namespace Obvevo.Core.Screen.Protocol;

/// <summary>
/// O protocolo do LINK sobre o canal AOA: registros com cabeçalho de 8 bytes
/// (tipo, 3 reservados, tamanho do corpo em big-endian) seguidos do corpo.
/// </summary>
public static class AoaLink
{
  public const ushort Version = 1;
  public const int RecordHeaderSize = 8;
  /// <summary>
  /// 8 magic + 2 version + 2 reserved + 16 nonce = 28 bytes. This fits the single length byte in
  /// ResyncPattern.
  /// </summary>
  public const int OpenLength = 28;
  public const int NonceSize = 16;
  /// <summary>
  /// 262,144 bytes per DATA record.
  /// </summary>
  public const int MaxData = 256 * 1024;

  public static ReadOnlySpan<byte> Magic => "ADFYLINK"u8;

  /// <summary>Tipos de registro.</summary>
  public const byte KindOpen = 0x01, KindData = 0x02, KindClose = 0x03, KindStatus = 0x04;

  public static class CloseReason
  {
    public const byte Normal = 0x00, Error = 0x01, Replaced = 0x02;
  }

  public static class Status
  {
    public const byte NotPaired = 0x01, Locked = 0x02, AwaitingUser = 0x03, Ready = 0x04;
  }

  /// <summary>
  /// Os 16 bytes que abrem todo OPEN: o cabeçalho do registro mais a magia.
  /// </summary>
  public static ReadOnlySpan<byte> ResyncPattern =>
  [
    KindOpen, 0, 0, 0, 0, 0, 0, (byte)OpenLength, (byte)'A', (byte)'D', (byte)'F',
    (byte)'Y', (byte)'L', (byte)'I', (byte)'N', (byte)'K',
  ];

  /// <summary>
  /// For example, EncodeClose(CloseReason.Normal) gives 9 bytes: 03 00 00 00 00 00 00 01 00. Bytes
  /// 1..3 stay zero because a new array is zero-filled.
  /// </summary>
  private static byte[] Record(byte kind, ReadOnlySpan<byte> body)
  {
    var registro = new byte[RecordHeaderSize + body.Length];
    registro[0] = kind;
    // 3 reservados zero.
    System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(registro.AsSpan(4), (uint)body.Length);
    body.CopyTo(registro.AsSpan(RecordHeaderSize));
    return registro;
  }

  public static byte[] EncodeOpen(ReadOnlySpan<byte> nonce)
  {
    if (nonce.Length != NonceSize)
      throw new AoaLinkException($"nonce de {nonce.Length} bytes; o OPEN leva {NonceSize}");
    Span<byte> b = stackalloc byte[OpenLength];
    Magic.CopyTo(b);                                  // "ADFYLINK"
    System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(b[8..], Version);
    nonce.CopyTo(b[12..]);                            // 2 reservados(10..12) = 0
    return Record(KindOpen, b);
  }

  public static byte[] EncodeData(ReadOnlySpan<byte> bytes)
  {
    // An empty DATA record is rejected, so callers must not send zero-length writes.
    if (bytes.Length < 1 || bytes.Length > MaxData)
      throw new AoaLinkException($"DATA de {bytes.Length} bytes fora de [1, {MaxData}]");
    return Record(KindData, bytes);
  }

  /// <summary>
  /// Divide os bytes em registros DATA de até <see cref="MaxData"/> bytes cada.
  /// </summary>
  public static IReadOnlyList<byte[]> EncodeDataChunks(ReadOnlySpan<byte> bytes)
  {
    var registros = new List<byte[]>();
    // Unlike EncodeData, empty input yields an empty list. For example, 600 KiB gives records of
    // 256, 256 and 88 KiB.
    for (var off = 0; off < bytes.Length; off += MaxData)
      registros.Add(Record(KindData, bytes.Slice(off, Math.Min(MaxData, bytes.Length - off))));
    return registros;
  }

  public static byte[] EncodeClose(byte reason)
  {
    ReadOnlySpan<byte> body = [reason];
    return Record(KindClose, body);
  }

  public static byte[] EncodeStatus(byte code)
  {
    ReadOnlySpan<byte> body = [code];
    return Record(KindStatus, body);
  }
}

/// <summary>Violação do protocolo do link.</summary>
public sealed class AoaLinkException(string message) : Exception(message);
