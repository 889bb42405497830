using System.Buffers.Binary;

namespace Obvevo.Core.Protocol;

/// <summary>
/// Violação de contrato de framing/dados.
/// <code>
/// Fatal   ⇒ enlace morto, encerra a sessão.
/// !Fatal  ⇒ só a unidade corrente é descartada; a sessão segue.
/// </code>
/// </summary>
public sealed class FramingException(string message, bool fatal = true) : Exception(message)
{
    public bool Fatal { get; } = fatal;
}

/// <summary>Constantes e codificação do frame binário: 4 bytes big-endian de comprimento + 1 de tipo.</summary>
public static class Framing
{
    public const int HeaderSize = 5;
    /// <summary>
    /// One MiB; enforced both by Encode and by FrameDecoder.
    /// </summary>
    public const int MaxPayload = 1_048_576;

    public static byte[] Encode(FrameType tipo, ReadOnlySpan<byte> payload = default)
    {
        if (payload.Length > MaxPayload)
        {
            throw new FramingException($"payload de {payload.Length} bytes excede o máximo de {MaxPayload}", fatal: true);
        }

        var frame = new byte[HeaderSize + payload.Length];
        // The length counts the payload only, not the header: a 10-byte payload gives a 15-byte
        // frame announcing 10.
        BinaryPrimitives.WriteUInt32BigEndian(frame, (uint)payload.Length);
        frame[4] = (byte)tipo;
        payload.CopyTo(frame.AsSpan(HeaderSize));
        return frame;
    }

    /// <summary>
    /// Only types 1 through 4 are valid; the decoder treats any other byte as fatal.
    /// </summary>
    public static bool IsKnown(byte tipo) => tipo is >= 1 and <= 4;
}

public readonly record struct Frame(FrameType Type, byte[] Payload);

/// <summary>
/// Decodificador incremental do stream TCP: agrega os pedaços recebidos e devolve os
/// frames completos. Tipo desconhecido ou <c>length</c> acima de <see cref="Framing.MaxPayload"/>
/// são fatais — o chamador encerra a sessão.
/// </summary>
public sealed class FrameDecoder
{
    private byte[] _buffer = [];

    public IReadOnlyList<Frame> Push(ReadOnlySpan<byte> pedaco)
    {
        // Each push copies the leftover bytes and the new piece into a fresh array.
        var junto = new byte[_buffer.Length + pedaco.Length];
        _buffer.CopyTo(junto, 0);
        pedaco.CopyTo(junto.AsSpan(_buffer.Length));
        _buffer = junto;

        var frames = new List<Frame>();
        var cursor = 0;
        while (_buffer.Length - cursor >= Framing.HeaderSize)
        {
            var length = BinaryPrimitives.ReadUInt32BigEndian(_buffer.AsSpan(cursor, 4));
            // Checked from the header alone, before the body arrives, so an oversized announcement
            // fails at once instead of being buffered.
            if (length > Framing.MaxPayload)
            {
                throw new FramingException($"frame anuncia {length} bytes, acima do máximo de {Framing.MaxPayload}", fatal: true);
            }

            var tipo = _buffer[cursor + 4];
            if (!Framing.IsKnown(tipo))
            {
                throw new FramingException($"tipo de frame desconhecido: 0x{tipo:x2}", fatal: true);
            }

            // The cast to int is in range because length was already limited to MaxPayload.
            if (_buffer.Length - cursor < Framing.HeaderSize + (int)length)
            {
                break; // frame incompleto; aguarda mais bytes
            }

            frames.Add(new Frame((FrameType)tipo, _buffer.AsSpan(cursor + Framing.HeaderSize, (int)length).ToArray()));
            cursor += Framing.HeaderSize + (int)length;
        }

        // Only unconsumed bytes are kept; a partial header or body waits for the next Push.
        _buffer = cursor == 0 ? _buffer : _buffer.AsSpan(cursor).ToArray();
        return frames;
    }
}
