using System.Buffers.Binary;

namespace Obvevo.Core.Screen.Protocol;

/// <summary>
/// Corpo de <see cref="ScreenMessageTypes.Input"/> (RF-05-08): um evento de entrada, de mouse ou
/// (RF-V2B-01/03) de toque, relativo à tela do host. 24 bytes.
/// </summary>
/// <remarks>
/// Posição normalizada: o cliente não precisa conhecer a resolução do host. <c>X</c> vai da esquerda para a
/// direita, <c>Y</c> de cima para baixo.
/// </remarks>
public readonly record struct ScreenInputEvent
{
    public const byte CurrentVersion = 1;

    public ScreenInputEvent(byte Version, byte Action, byte Button, byte Flags, ushort X, ushort Y, short Dx, short Dy, ushort Pressure, ushort Seq, long TEvt)
    {
        this.Version = Version;
        this.Action = Action;
        this.Button = Button;
        this.Flags = Flags;
        this.X = X;
        this.Y = Y;
        this.Dx = Dx;
        this.Dy = Dy;
        this.Pressure = Pressure;
        this.Seq = Seq;
        this.TEvt = TEvt;
    }

    public byte Version { get; init; }
    public byte Action { get; init; }
    public byte Button { get; init; }
    public byte Flags { get; init; }
    public ushort X { get; init; }
    public ushort Y { get; init; }

    /// <summary>Deslocamento horizontal da roda.</summary>
    public short Dx { get; init; }

    /// <summary>Deslocamento vertical da roda.</summary>
    public short Dy { get; init; }

    /// <summary>Pressão do dedo em eventos de toque (RF-V2B-02).</summary>
    public ushort Pressure { get; init; }

    /// <summary>Número de sequência do evento.</summary>
    public ushort Seq { get; init; }

    /// <summary>Microssegundos do relógio monotônico do emissor.</summary>
    public long TEvt { get; init; }

    public byte[] Encode()
    {
        // Layout: Version, Action, Button, Flags at 0–3; X, Y at 4/6; Dx, Dy at 8/10; Pressure at
        // 12; Seq at 14; TEvt at 16. All multi-byte fields are big-endian.
        var b = new byte[ScreenWire.InputSize];
        var s = b.AsSpan();
        s[0] = Version;
        s[1] = Action;
        s[2] = Button;
        s[3] = Flags;
        BinaryPrimitives.WriteUInt16BigEndian(s[4..], X);
        BinaryPrimitives.WriteUInt16BigEndian(s[6..], Y);
        // Dx and Dy are signed, so they are written as Int16, unlike the unsigned ushort fields
        // around them.
        BinaryPrimitives.WriteInt16BigEndian(s[8..], Dx);
        BinaryPrimitives.WriteInt16BigEndian(s[10..], Dy);
        BinaryPrimitives.WriteUInt16BigEndian(s[12..], Pressure);
        BinaryPrimitives.WriteUInt16BigEndian(s[14..], Seq);
        BinaryPrimitives.WriteInt64BigEndian(s[16..], TEvt);
        return b;
    }

    public static ScreenInputEvent Decode(ReadOnlySpan<byte> p)
    {
        // Version is not checked against CurrentVersion here; the raw byte reaches the caller like
        // the other byte fields.
        Need.Bytes(p, ScreenWire.InputSize, "INPUT");
        return new ScreenInputEvent(
            p[0], p[1], p[2], p[3],
            BinaryPrimitives.ReadUInt16BigEndian(p[4..]),
            BinaryPrimitives.ReadUInt16BigEndian(p[6..]),
            BinaryPrimitives.ReadInt16BigEndian(p[8..]),
            BinaryPrimitives.ReadInt16BigEndian(p[10..]),
            BinaryPrimitives.ReadUInt16BigEndian(p[12..]),
            BinaryPrimitives.ReadUInt16BigEndian(p[14..]),
            BinaryPrimitives.ReadInt64BigEndian(p[16..]));
    }
}
