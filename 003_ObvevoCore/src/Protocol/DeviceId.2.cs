using System;
using System.Text;

namespace Obvevo.Core.Protocol;

/// <summary>ID do dispositivo no discovery DNS-SD: base32 (RFC 4648, sem padding) de 16 bytes.</summary>
public static class DeviceId
{
    /// <summary>16 bytes geram exatamente 26 caracteres base32 sem padding.</summary>
    public const int FingerprintBytes = 16;
    /// <summary>
    /// 16 bytes are 128 bits; 128 / 5 gives 25 full symbols plus 3 leftover bits padded to a 26th.
    /// </summary>
    public const int Length = 26;

    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    /// <summary>Deriva o ID a partir do fingerprint X25519 de 32 bytes (usa os primeiros 16 bytes).</summary>
    public static string FromFingerprint(ReadOnlySpan<byte> fingerprint)
    {
        // Only a 32-byte fingerprint is accepted even though just the first 16 bytes are encoded,
        // so Decode and callers agree on one input size.
        if (fingerprint.Length != 32)
            throw new ArgumentException($"fingerprint deve ter 32 bytes, recebeu {fingerprint.Length}", nameof(fingerprint));
        return Base32Encode(fingerprint[..FingerprintBytes]);
    }

    private static string Base32Encode(ReadOnlySpan<byte> data)
    {
        var sb = new StringBuilder(Length);
        int buffer = 0, bits = 0;
        foreach (var b in data)
        {
            // The buffer keeps growing left, but only its low bits are read; after 16 bytes it has
            // shifted past 32 bits, which is harmless because the mask reads at most the low 13
            // bits.
            buffer = (buffer << 8) | b;
            bits += 8;
            while (bits >= 5)
            {
                bits -= 5;
                sb.Append(Alphabet[(buffer >> bits) & 31]);
            }
        }
        // The remaining 1 to 4 bits are shifted left so they fill the high end of the last symbol,
        // with zeros below.
        if (bits > 0)
            sb.Append(Alphabet[(buffer << (5 - bits)) & 31]);
        return sb.ToString();
    }
}
