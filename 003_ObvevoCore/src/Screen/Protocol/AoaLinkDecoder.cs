/*
 * Turns bytes that arrive in arbitrary chunks into typed link records. Push appends each chunk to
 * a growable buffer and walks it from an offset. At each position it reads a fixed-size header
 * (kind, stream, a reserved field and a big-endian length) and waits for the whole payload before
 * building a record. When a header or an Open payload fails validation, the decoder switches to
 * resync mode. In that mode it scans for the resync pattern and reports the skipped byte count as
 * a Resync record. After each call, consumed bytes are shifted out so only an unfinished tail
 * stays buffered.
 */
namespace Obvevo.Core.Screen.Protocol;

/// <summary>
/// Reassembles the Android Link record stream from bulk-IN
/// reads: buffers partial records, parses the typed records, and
/// resyncs on the resync pattern after desync or a malformed header.
/// </summary>
public sealed class AoaLinkDecoder
{
    /// <summary>
    /// Only the first _count bytes hold data. Append grows the array, and it is never shrunk.
    /// </summary>
    private byte[] _buffer = new byte[4096];
    private int _count;
    /// <summary>
    /// These two fields persist across Push calls, so a scan for the pattern that is split between
    /// reads continues where it stopped.
    /// </summary>
    private bool _resyncing;
    private int _discarded;

    /// <summary>
    /// Number of bytes still buffered awaiting a complete record.
    /// </summary>
    public int BufferedBytes => _count;

    /// <summary>
    /// Appends one bulk-IN read and returns every complete record that
    /// can now be parsed; incomplete trailing bytes stay buffered.
    /// </summary>
    public IReadOnlyList<AoaRecord> Push(ReadOnlySpan<byte> chunk)
    {
        Append(chunk);
        var records = new List<AoaRecord>();
        int offset = 0;
        ReadOnlySpan<byte> pattern = AoaLink.ResyncPattern;

        while (true)
        {
            if (_resyncing)
            {
                int found = Find(pattern, offset);
                if (found < 0)
                {
                    // The last pattern.Length - 1 bytes are kept because the pattern could start
                    // there and finish in the next read. For example, with a 4-byte pattern and 10
                    // unscanned bytes, 7 are discarded and 3 kept.
                    int keep = Math.Max(0, _count - offset - (pattern.Length - 1));
                    _discarded += keep;
                    offset += keep;
                    break;
                }

                _discarded += found - offset;
                offset = found;
                // Offset now points at the pattern itself, so it is parsed as the next header. If
                // it fails, resync restarts one byte later.
                records.Add(new AoaRecord.Resync(_discarded));
                _resyncing = false;
                _discarded = 0;
            }

            if (_count - offset < AoaLink.RecordHeaderSize)
            {
                break;
            }

            var header = _buffer.AsSpan(offset, AoaLink.RecordHeaderSize);
            byte kind = header[0];
            byte stream = header[1];
            ushort reserved = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(header[2..]);
            uint length = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(header[4..]);

            // Validating before the length check stops a garbage length from making the decoder
            // wait indefinitely for a payload.
            if (!HeaderIsValid(kind, stream, reserved, length))
            {
                StartResync(ref offset);
                continue;
            }

            int total = AoaLink.RecordHeaderSize + (int)length;
            if (_count - offset < total)
            {
                break; // payload spans the next read
            }

            var payload = _buffer.AsSpan(offset + AoaLink.RecordHeaderSize, (int)length);
            switch (kind)
            {
                case AoaLink.KindOpen:
                {
                    // The Open payload holds 8 magic bytes, the version at 8, a second ushort at
                    // 10 and the nonce from 12.
                    ushort requestedVersion = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(payload[8..]);
                    if (!payload[..8].SequenceEqual(AoaLink.Magic) ||
                        requestedVersion != AoaLink.Version)
                    {
                        StartResync(ref offset);
                        continue;
                    }
                    records.Add(new AoaRecord.Open(
                        requestedVersion,
                        System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(payload[10..]),
                        payload.Slice(12, AoaLink.NonceSize).ToArray()));
                    break;
                }
                case AoaLink.KindData:
                    records.Add(new AoaRecord.Data(payload.ToArray()));
                    break;
                case AoaLink.KindClose:
                    records.Add(new AoaRecord.Close(payload[0]));
                    break;
                // Only Status reaches this branch, because HeaderIsValid rejects every other kind.
                default:
                    records.Add(new AoaRecord.Status(payload[0]));
                    break;
            }

            offset += total;
        }

        // The unconsumed tail moves to index 0. For example, with _count 100 and offset 90, 10
        // bytes move and _count becomes 10.
        if (offset > 0)
        {
            Buffer.BlockCopy(_buffer, offset, _buffer, 0, _count - offset);
            _count -= offset;
        }

        return records;
    }

    /// <summary>
    /// Buffered bytes are dropped, but the array keeps its grown capacity.
    /// </summary>
    public void Reset()
    {
        _count = 0;
        _resyncing = false;
        _discarded = 0;
    }

    private void StartResync(ref int offset)
    {
        _resyncing = true;
        _discarded = 1; // the byte that just failed to frame
        offset += 1;
    }

    /// <summary>
    /// A header must look like a record the protocol can produce, so a
    /// garbage run cannot masquerade as an oversized record.
    /// </summary>
    private static bool HeaderIsValid(byte kind, byte stream, ushort reserved, uint length) =>
        stream == 0 && reserved == 0 && kind switch
        {
            AoaLink.KindOpen => length == AoaLink.OpenLength,
            AoaLink.KindData => length >= 1 && length <= AoaLink.MaxData,
            AoaLink.KindClose or AoaLink.KindStatus => length == 1,
            _ => false,
        };

    private int Find(ReadOnlySpan<byte> pattern, int from)
    {
        if (_count - from < pattern.Length)
        {
            return -1;
        }

        // IndexOf returns a position within the slice, so from is added back.
        int relative = _buffer.AsSpan(from, _count - from).IndexOf(pattern);
        return relative < 0 ? -1 : from + relative;
    }

    private void Append(ReadOnlySpan<byte> chunk)
    {
        if (chunk.IsEmpty)
        {
            return;
        }
        if (_count + chunk.Length > _buffer.Length)
        {
            // The buffer doubles, or grows to the exact size needed when that is larger. For
            // example, 3000 held in 4096 plus a 5000-byte chunk gives 8192.
            Array.Resize(ref _buffer, Math.Max(_buffer.Length * 2, _count + chunk.Length));
        }
        chunk.CopyTo(_buffer.AsSpan(_count));
        _count += chunk.Length;
    }
}
