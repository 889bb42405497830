using System.Buffers.Binary;
using System.Runtime.CompilerServices;

namespace Obvevo.Core.Screen.Protocol;

/// <summary>
/// Corpo de <see cref="ScreenMessageTypes.Pong"/> (RF-05-03): três instantes em microssegundos,
/// <c>T1</c>, <c>T2</c> e <c>T3</c>. Com os T do emissor original ele mede offset e delay; trazê-los de
/// volta é o que torna o cálculo possível sem um segundo socket. 24 bytes.
/// </summary>
public readonly record struct ScreenPong
{
    public ScreenPong(long T1, long T2, long T3)
    {
        this.T1 = T1;
        this.T2 = T2;
        this.T3 = T3;
    }

    public long T1 { get; init; }
    public long T2 { get; init; }
    public long T3 { get; init; }

    public byte[] Encode()
    {
        // Fixed 24-byte layout: T1 at offset 0, T2 at 8, T3 at 16, each a big-endian Int64, so
        // both sides read the same bytes regardless of host endianness.
        var b = new byte[ScreenWire.PongSize];
        BinaryPrimitives.WriteInt64BigEndian(b, T1);
        BinaryPrimitives.WriteInt64BigEndian(b.AsSpan(8), T2);
        BinaryPrimitives.WriteInt64BigEndian(b.AsSpan(16), T3);
        return b;
    }

    public static ScreenPong Decode(ReadOnlySpan<byte> p)
    {
        // Shorter bodies are rejected here before any read; the slices below assume at least 24
        // bytes.
        Need.Bytes(p, ScreenWire.PongSize, "PONG");
        return new ScreenPong(
            BinaryPrimitives.ReadInt64BigEndian(p),
            BinaryPrimitives.ReadInt64BigEndian(p[8..]),
            BinaryPrimitives.ReadInt64BigEndian(p[16..]));
    }
}
