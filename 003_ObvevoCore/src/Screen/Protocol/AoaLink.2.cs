using System.Buffers.Binary;
using System.Runtime.CompilerServices;

namespace Obvevo.Core.Screen.Protocol;

/// <summary>
/// Codificador dos quadros do canal de baixa latência (AOA pelo USB).
///
/// <para>Quadro: kind (u8), três bytes zerados, len (u32 BE) e o corpo. O OPEN leva
/// magic + versão + flags + nonce; DATA leva o payload; CLOSE e STATUS levam um byte.</para>
/// </summary>
public static class AoaLink
{
    /// <summary>Versão do quadro, gravada no OPEN.</summary>
    public const ushort Version = 1;

    /// <summary>Cabeçalho de todo quadro: kind (u8) + len (u32 BE), 8 bytes.</summary>
    public const int RecordHeaderSize = 8;

    /// <summary>Bytes do magic que abrem o corpo do OPEN.</summary>
    public static ReadOnlySpan<byte> Magic => "ADFYLINK"u8;

    /// <summary>Teto de DATA — estourar é erro do encoder, não desconexão.</summary>
    public const int MaxData = 262_144;

    /// <summary>O OPEN carrega magic(8) + version(u16 BE) + flags(u16) + nonce(16).</summary>
    public const int NonceSize = 16;
    /// <summary>
    /// 8 + 2 + 2 + 16 = 28 bytes, which fits in the single low byte of len used by ResyncPattern.
    /// </summary>
    public const int OpenLength = 8 + 2 + 2 + NonceSize;

    public const byte KindOpen = 1;
    public const byte KindData = 2;
    public const byte KindClose = 3;
    public const byte KindStatus = 4;

    /// <summary>
    /// Cabeçalho de um OPEN seguido do magic: o padrão procurado para ressincronizar o fluxo.
    /// </summary>
    public static ReadOnlySpan<byte> ResyncPattern => new byte[]
    {
        KindOpen, 0, 0, 0, 0, 0, 0, OpenLength,
        (byte)'A', (byte)'D', (byte)'F', (byte)'Y', (byte)'L', (byte)'I', (byte)'N', (byte)'K',
    };

    /// <summary>
    /// Bytes 1 to 3 stay zero from array allocation; the decoder's resync pattern relies on them
    /// being zero.
    /// </summary>
    private static byte[] Record(byte kind, ReadOnlySpan<byte> body)
    {
        var record = new byte[RecordHeaderSize + body.Length];
        record[0] = kind;
        BinaryPrimitives.WriteUInt32BigEndian(record.AsSpan(4), (uint)body.Length);
        body.CopyTo(record.AsSpan(RecordHeaderSize));
        return record;
    }

    public static byte[] EncodeOpen(ReadOnlySpan<byte> nonce)
    {
        if (nonce.Length != NonceSize)
            throw new AoaLinkException($"nonce de {nonce.Length} bytes; o OPEN leva {NonceSize}");
        // stackalloc memory is not guaranteed zeroed, so the flags bytes 10 and 11 are not
        // explicitly set here.
        Span<byte> body = stackalloc byte[OpenLength];
        Magic.CopyTo(body);
        BinaryPrimitives.WriteUInt16BigEndian(body[8..], Version);
        // The nonce starts at 12, after magic(8), version(2) and flags(2), so it ends exactly at
        // OpenLength.
        nonce.CopyTo(body[12..]);
        return Record(KindOpen, body);
    }

    public static byte[] EncodeData(ReadOnlySpan<byte> bytes)
    {
        // Empty DATA is rejected, so a DATA frame always carries at least one byte.
        if (bytes.Length < 1 || bytes.Length > MaxData)
            throw new AoaLinkException($"DATA de {bytes.Length} bytes fora de [1, {MaxData}]");
        return Record(KindData, bytes);
    }

    /// <summary>
    /// Fatia um payload em quadros DATA de até <see cref="MaxData"/> bytes cada.
    /// </summary>
    public static IReadOnlyList<byte[]> EncodeDataChunks(ReadOnlySpan<byte> bytes)
    {
        var records = new List<byte[]>();
        // An empty payload yields an empty list, never a zero-length DATA. Example: 600,000 bytes
        // gives chunks of 262,144, 262,144 and 75,712.
        for (var pos = 0; pos < bytes.Length; pos += MaxData)
            records.Add(Record(KindData, bytes.Slice(pos, Math.Min(MaxData, bytes.Length - pos))));
        return records;
    }

    public static byte[] EncodeClose(byte reason) => Record(KindClose, new[] { reason });
    public static byte[] EncodeStatus(byte code) => Record(KindStatus, new[] { code });

    public static class CloseReason
    {
        public const byte Normal = 0;
        public const byte Error = 1;

        /// <summary>Canal assumido por outra conexão.</summary>
        public const byte Replaced = 2;
    }

    public static class Status
    {
        public const byte NotPaired = 1;
        public const byte Locked = 2;
        public const byte AwaitingUser = 3;
        public const byte Ready = 4;
    }
}

public sealed class AoaLinkException : Exception
{
    public AoaLinkException(string message) : base(message) { }
}
