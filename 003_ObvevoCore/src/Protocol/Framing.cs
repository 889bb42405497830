#nullable disable
using System;
using System.Buffers.Binary;
using System.Collections.Generic;

namespace Obvevo.Core.Protocol;

/// <summary>Frame do fio: 4 bytes big-endian com o tamanho do payload + 1 byte de tipo + payload.</summary>
public readonly record struct Frame(FrameType Type, byte[] Payload)
{
}

/// <summary>
/// Erro de framing. fatal=true para valor absurdo de comprimento ou tipo inválido (conexão fechada
/// sem recuperação); fatal=false para JSON inválido em evento (descartar e continuar).
/// </summary>
public sealed class FramingException(string message, bool fatal = true) : Exception(message)
{
    /// <summary>
    /// Tells the reader whether to close the connection (true) or just discard the current message
    /// (false).
    /// </summary>
    public bool Fatal { get; } = fatal;
}

/// <summary>Codificação de quadros e tipos conhecidos (ver 21-protocol.md).</summary>
public static class Framing
{
    /// <summary>4 bytes de tamanho + 1 byte de tipo.</summary>
    public const int HeaderSize = 5;

    /// <summary>1 MiB de payload máximo por mensagem.</summary>
    public const int MaxPayload = 1 * 1024 * 1024;

    public static byte[] Encode(FrameType tipo, ReadOnlySpan<byte> payload = default)
    {
        if (payload.Length > MaxPayload)
            throw new FramingException($"payload de {payload.Length} bytes excede o máximo de {MaxPayload}");

        var frame = new byte[HeaderSize + payload.Length];
        // Length is the payload size only, not counting the 5-byte header; an empty payload gives
        // a bare 5-byte frame.
        BinaryPrimitives.WriteUInt32BigEndian(frame, (uint)payload.Length);
        frame[4] = (byte)tipo;
        payload.CopyTo(frame.AsSpan(HeaderSize));
        return frame;
    }

    /// <summary>
    /// Only types 0x01 to 0x04 are accepted; the decoder treats anything else as a fatal error.
    /// </summary>
    public static bool IsKnown(byte tipo) => tipo is >= 0x01 and <= 0x04;
}

/// <summary>
/// Decodificador incremental stateful: aceita bytes em pedaços arbitrários e devolve frames
/// completos. Tamanho absurdo ou tipo inválido lançam FramingException fatal antes de ler o payload.
/// </summary>
public sealed class FrameDecoder
{
    /// <summary>Empurra um pedaço de bytes; devolve os frames que completou (0+, em ordem).</summary>
    public IReadOnlyList<Frame> Push(ReadOnlySpan<byte> pedaco)
    {
        // Each push copies all leftover bytes plus the new chunk; leftover is at most one partial
        // frame, bounded by HeaderSize + MaxPayload.
        var novo = new byte[_buffer.Length + pedaco.Length];
        _buffer.CopyTo(novo, 0);
        pedaco.CopyTo(novo.AsSpan(_buffer.Length));
        _buffer = novo;

        var frames = new List<Frame>();
        var inicio = 0;
        while (_buffer.Length - inicio >= Framing.HeaderSize)
        {
            var tamanho = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(_buffer.AsSpan(inicio, 4));
            // Length and type are checked as soon as the header arrives, before waiting for the
            // payload, so a bad header never makes the decoder buffer up to 4 GiB.
            if (tamanho > Framing.MaxPayload)
                throw new FramingException($"frame anuncia {tamanho} bytes, acima do máximo de {Framing.MaxPayload}");

            var tipo = _buffer[inicio + 4];
            if (!Framing.IsKnown(tipo))
                throw new FramingException($"tipo de frame desconhecido: 0x{tipo:x2}");

            var comprimentoTotal = Framing.HeaderSize + (int)tamanho;
            // A partial frame stops the loop; its bytes are kept and finished on a later push.
            if (_buffer.Length - inicio < comprimentoTotal) break;

            // The payload is copied out so each returned frame stays valid after the buffer is
            // replaced.
            frames.Add(new Frame((FrameType)tipo, _buffer.AsSpan(inicio + Framing.HeaderSize, (int)tamanho).ToArray()));
            inicio += comprimentoTotal;
        }

        // Mantém só os bytes ainda não consumidos (frame parcial).
        _buffer = inicio == 0 ? _buffer : _buffer.AsSpan(inicio).ToArray();
        return frames;
    }

    private byte[] _buffer = Array.Empty<byte>();
}
