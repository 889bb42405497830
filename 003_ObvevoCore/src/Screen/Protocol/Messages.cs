using System;
using System.Buffers.Binary;

namespace Obvevo.Core.Screen.Protocol;

/// <summary>
/// Validacao do tamanho minimo dos payloads do canal (protocolo de screen v1).
/// </summary>
static class Need
{
    /// <summary>
    /// Only a lower bound is enforced. Extra trailing bytes are accepted and ignored.
    /// </summary>
    internal static void Bytes(ReadOnlySpan<byte> payload, int size, string name)
    {
        if (payload.Length < size)
            throw new ScreenFramingException($"{name} com {payload.Length} bytes, mínimo {size}");
    }
}

/// <summary>
/// FRAME: cabecalho fixo de 32 bytes {u32 FrameId, u16 Flags, 2 reservados,
/// i64 TCap, i64 TCod, i64 TEnv}, seguido da access unit.
/// </summary>
public readonly record struct ScreenFrameHeader(
    uint FrameId, ushort Flags, long TCap, long TCod, long TEnv)
{
    /// <summary>
    /// Offsets 6..7 stay zero because new arrays are zeroed. The access unit starts at offset 32,
    /// so an empty access unit yields exactly the 32-byte minimum that FRAME requires.
    /// </summary>
    public byte[] Encode(ReadOnlySpan<byte> accessUnit = default)
    {
        var buf = new byte[ScreenWire.FrameHeaderSize + accessUnit.Length];
        var s = buf.AsSpan();
        BinaryPrimitives.WriteUInt32BigEndian(s, FrameId);
        BinaryPrimitives.WriteUInt16BigEndian(s[4..], Flags);
        BinaryPrimitives.WriteInt64BigEndian(s[8..], TCap);
        BinaryPrimitives.WriteInt64BigEndian(s[16..], TCod);
        BinaryPrimitives.WriteInt64BigEndian(s[24..], TEnv);
        accessUnit.CopyTo(s[ScreenWire.FrameHeaderSize..]);
        return buf;
    }

    public static ScreenFrameHeader Decode(ReadOnlySpan<byte> p)
    {
        // The payload has already passed the envelope minimum of FrameHeaderSize, and this repeats
        // the check for callers that bypass the decoder. The bytes after offset 32 are not
        // returned here.
        Need.Bytes(p, ScreenWire.FrameHeaderSize, "FRAME");
        return new ScreenFrameHeader(
            BinaryPrimitives.ReadUInt32BigEndian(p),
            BinaryPrimitives.ReadUInt16BigEndian(p[4..]),
            BinaryPrimitives.ReadInt64BigEndian(p[8..]),
            BinaryPrimitives.ReadInt64BigEndian(p[16..]),
            BinaryPrimitives.ReadInt64BigEndian(p[24..]));
    }
}

/// <summary>
/// FRAME_STATS, ja sem envelope: {u32 FrameId, u8 Status, 3 reservados,
/// i64 TRec, TFila, TDec, TRen}. Os reservados vao zero no encode e sao
/// ignorados no decode.
/// </summary>
public readonly record struct ScreenFrameStats(
    uint FrameId, byte Status, long TRec, long TFila, long TDec, long TRen)
{
    public byte[] Encode()
    {
        // Offsets 5..7 stay zero because new arrays are zeroed. 40 bytes = 4 + 1 + 3 + 4 × 8.
        var buf = new byte[ScreenWire.FrameStatsSize];
        var s = buf.AsSpan();
        BinaryPrimitives.WriteUInt32BigEndian(s, FrameId);
        s[4] = Status;
        BinaryPrimitives.WriteInt64BigEndian(s[8..], TRec);
        BinaryPrimitives.WriteInt64BigEndian(s[16..], TFila);
        BinaryPrimitives.WriteInt64BigEndian(s[24..], TDec);
        BinaryPrimitives.WriteInt64BigEndian(s[32..], TRen);
        return buf;
    }

    public static ScreenFrameStats Decode(ReadOnlySpan<byte> p)
    {
        // The envelope allows up to 256 bytes, and only the first 40 are read.
        Need.Bytes(p, ScreenWire.FrameStatsSize, "FRAME_STATS");
        return new ScreenFrameStats(
            BinaryPrimitives.ReadUInt32BigEndian(p),
            p[4],
            BinaryPrimitives.ReadInt64BigEndian(p[8..]),
            BinaryPrimitives.ReadInt64BigEndian(p[16..]),
            BinaryPrimitives.ReadInt64BigEndian(p[24..]),
            BinaryPrimitives.ReadInt64BigEndian(p[32..]));
    }
}

/// <summary>
/// PING = i64 t1 em ms (o tempo do relogio local de quem envia).
/// </summary>
public static class ScreenPing
{
    public static byte[] Encode(long t1)
    {
        // Eight bytes satisfy the envelope's PING minimum of 1, while Decode requires all 8. A
        // shorter PING passes framing but throws here.
        var buf = new byte[ScreenWire.PingSize];
        BinaryPrimitives.WriteInt64BigEndian(buf, t1);
        return buf;
    }

    public static long Decode(ReadOnlySpan<byte> p)
    {
        Need.Bytes(p, ScreenWire.PingSize, "PING");
        return BinaryPrimitives.ReadInt64BigEndian(p);
    }
}
