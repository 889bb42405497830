using System.Buffers.Binary;

namespace Obvevo.Core.Protocol;

using System.Security.Cryptography;
using System.Text;

/// <summary>Device id deriva da fingerprint, nunca gerado avulso</summary>
public static class DeviceId
{
    /// <summary>Bytes da fingerprint que entram no id</summary>
    public const int FingerprintBytes = 16;

    /// <summary>16 bytes em base32: 26 caracteres, cabe no nome da instancia no DNS</summary>
    public const int Length = 26;

    /// <summary>Base32 em maiusculas, sem padding, dos primeiros <see cref="FingerprintBytes" /> bytes
    /// de uma fingerprint de 32 bytes</summary>
    public static string FromFingerprint(ReadOnlySpan<byte> fingerprint)
    {
        // Exactly 32 bytes are required, even though only the first 16 are used.
        if (fingerprint.Length != 32)
            throw new ArgumentException($"fingerprint deve ter 32 bytes, recebeu {fingerprint.Length}",
                nameof(fingerprint));
        return Base32Encode(fingerprint[..FingerprintBytes]);
    }

    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    private static string Base32Encode(ReadOnlySpan<byte> data)
    {
        var output = new StringBuilder(Length);
        int buffer = 0;
        int bits = 0;
        foreach (byte b in data)
        {
            // High bits lost from the int do not matter, because only the low bits+5 bits are ever
            // read.
            buffer = buffer << 8 | b;
            bits += 8;
            while (bits >= 5)
            {
                bits -= 5;
                output.Append(Alphabet[(buffer >> bits) & 0x1F]);
            }
        }
        // 16 bytes are 128 bits: 25 full groups plus 3 bits, which are padded with two zero bits
        // to make the 26th char.
        if (bits > 0)
            output.Append(Alphabet[(buffer << (5 - bits)) & 0x1F]);
        return output.ToString();
    }
}
