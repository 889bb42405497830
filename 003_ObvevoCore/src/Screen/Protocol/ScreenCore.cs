using System;
using System.Buffers.Binary;
using System.Collections.Generic;

namespace Obvevo.Core.Screen.Protocol;

/// <summary>
/// Item emitido pelo decodificador do fio do canal screen, fora do envelope: um
/// Frame de tipo aceito (payload dono), ou Discarded para tipo nao aceito aqui,
/// pulado pelo delimitador.
/// </summary>
public abstract record ScreenWireItem
{
    private ScreenWireItem()
    {
    }

    public sealed record Frame(byte Type, byte[] Payload) : ScreenWireItem;
    public sealed record Discarded(byte Type, int Length) : ScreenWireItem;
}

/// <summary>
/// Envelope do fio do canal de screen: {len u32be, type u8} + payload. Cada tipo
/// define os limites do payload. ScreenWire.Limits(type).Max e o guard do
/// delimitador.
/// </summary>
public static class ScreenWire
{
    /// <summary>
    /// Tamanho maximo do frame (protocolo de screen v1).
    /// </summary>
    public const int MaxPayload = 8 * 1024 * 1024; // 8 MiB

    /// <summary>Tamanho máximo do texto final do BYE (protocolo de screen v1).</summary>
    public const int ByeMaxText = 1024;

    /// <summary>Tamanho do cabeçalho do frame de screen (protocolo v1).</summary>
    public const int FrameHeaderSize = 32;

    /// <summary>Tamanho do cabeçalho de estatísticas de frame (protocolo v1).</summary>
    public const int FrameStatsSize = 40;

    /// <summary>Tamanho de um ping (protocolo v1).</summary>
    public const int PingSize = 8;

    /// <summary>Tamanho de um pong (protocolo v1).</summary>
    public const int PongSize = 24;

    /// <summary>Tamanho de um input (protocolo v1).</summary>
    public const int InputSize = 24;

    /// <summary>Inteiro de protocolo do hello do canal auxiliar screen (protocolo v1).</summary>
    public const int ProtocolVersion = 1;

    /// <summary>Tipos aceitos no canal screen: 0x01, 0x12..0x1F e 0x40..0x4F.
    /// Qualquer outro e pulado.</summary>
    public static bool IsAccepted(byte type)
        => type == 0x01
           || (type >= 0x12 && type <= 0x1F)
           || (type >= 0x40 && type <= 0x4F);

    /// <summary>Minimo e maximo do payload por tipo.</summary>
    public static ScreenFrameLimits Limits(byte type) => type switch
    {
        ScreenFrameType.Json => new ScreenFrameLimits(2, 64 * 1024),
        ScreenFrameType.CodecConfig => new ScreenFrameLimits(5, MaxPayload),
        ScreenFrameType.Frame => new ScreenFrameLimits(ScreenWire.FrameHeaderSize, MaxPayload),
        ScreenFrameType.FrameStats => new ScreenFrameLimits(ScreenWire.FrameStatsSize, 256),
        ScreenFrameType.RequestIdr => new ScreenFrameLimits(1, 256),
        ScreenFrameType.Ping => new ScreenFrameLimits(ScreenWire.PingSize, 256),
        ScreenFrameType.Pong => new ScreenFrameLimits(ScreenWire.PongSize, 256),
        ScreenFrameType.Bye => new ScreenFrameLimits(1, 1 + ScreenWire.ByeMaxText),
        ScreenFrameType.Input => new ScreenFrameLimits(ScreenWire.InputSize, 256),
        _ => new ScreenFrameLimits(0, MaxPayload),
    };

    public static byte[] Encode(byte type, ReadOnlySpan<byte> payload)
    {
        // Checking acceptance before limits keeps the catch-all arm of Limits from letting an
        // unlisted type through with any length up to MaxPayload.
        if (!IsAccepted(type))
            throw new ScreenFramingException($"tipo 0x{type:x} não é enviado no canal screen");
        var limits = Limits(type);
        if (payload.Length < limits.Min || payload.Length > limits.Max)
            throw new ScreenFramingException(
                $"payload de {payload.Length} bytes fora de [{limits.Min}, {limits.Max}] para o tipo 0x{type:x}");
        // The envelope is 5 bytes: a big-endian u32 payload length at offsets 0..3 and the type at
        // offset 4. A 10-byte PONG becomes a 15-byte array.
        var frame = new byte[5 + payload.Length];
        BinaryPrimitives.WriteUInt32BigEndian(frame, (uint)payload.Length);
        frame[4] = type;
        payload.CopyTo(frame.AsSpan(5));
        return frame;
    }

    /// <summary>
    /// This only succeeds for types whose minimum is zero, which means accepted types with no arm
    /// in Limits. HELLO, PING and BYE all require at least one byte and throw here.
    /// </summary>
    public static byte[] Encode(byte type) => Encode(type, ReadOnlySpan<byte>.Empty);
}

/// <summary>
/// Decodificador do fio. Empurre os bytes crus e recolha os itens completos. Tipo
/// aceito vira Frame com uma copia do payload; tipo nao aceito vira Discarded e
/// e pulado inteiro. Comprimento fora dos limites de
/// <see cref="ScreenWire.Limits"/> para o tipo lanca
/// <see cref="ScreenFramingException"/>. Nao ha flush: frame parcial no fim do
/// stream morre no Reset.
/// </summary>
public sealed class ScreenFrameDecoder
{
    private byte[] _buffer = new byte[4096];
    private int _count;

    /// <summary>Bytes no acumulador (frame parcial ainda nao completo).</summary>
    public int BufferedBytes => _count;

    public IReadOnlyList<ScreenWireItem> Push(ReadOnlySpan<byte> chunk)
    {
        Append(chunk);
        var items = new List<ScreenWireItem>();
        var consumed = 0;
        while (_count - consumed >= 5)
        {
            // The advertised length is checked before the body has arrived, so an oversized header
            // fails at once rather than making the buffer grow toward the advertised size.
            var length = BinaryPrimitives.ReadUInt32BigEndian(_buffer.AsSpan(consumed, 4));
            var type = _buffer[consumed + 4];
            var limits = Limits(type);
            // Comparing as uint keeps a length above int.MaxValue from turning negative in the
            // cast below. After this check the value fits in int, because every Max is at most
            // MaxPayload.
            if (length > (uint)limits.Max)
                throw new ScreenFramingException($"tipo 0x{type:x} anuncia {length} bytes, acima de {limits.Max}");
            var len = (int)length;
            if (len < limits.Min)
                throw new ScreenFramingException($"tipo 0x{type:x} anuncia {len} bytes, abaixo de {limits.Min}");
            var total = 5 + len;
            // A partial frame stops the loop and stays buffered. Frames already collected in this
            // call are still returned.
            if (_count - consumed < total)
                break;
            // Unaccepted types are still held to the catch-all limits and buffered whole before
            // being skipped, so a Discarded item can cost up to MaxPayload bytes of memory.
            items.Add(ScreenWire.IsAccepted(type)
                ? new ScreenWireItem.Frame(type, _buffer.AsSpan(consumed + 5, len).ToArray())
                : new ScreenWireItem.Discarded(type, len));
            consumed += total;
        }
        if (consumed > 0)
        {
            // Compacting happens once per Push instead of once per frame. If an exception is
            // thrown earlier in the call, consumed frames are not compacted and stay in the
            // buffer.
            Buffer.BlockCopy(_buffer, consumed, _buffer, 0, _count - consumed);
            _count -= consumed;
        }
        return items;
    }

    /// <summary>
    /// This drops any partial frame but keeps the grown buffer.
    /// </summary>
    public void Reset() => _count = 0;

    private static ScreenFrameLimits Limits(byte type) => ScreenWire.Limits(type);

    private void Append(ReadOnlySpan<byte> chunk)
    {
        if (chunk.IsEmpty)
            return;
        if (_count + chunk.Length > _buffer.Length)
            Array.Resize(ref _buffer, Math.Max(_buffer.Length * 2, _count + chunk.Length));
        chunk.CopyTo(_buffer.AsSpan(_count));
        _count += chunk.Length;
    }
}
