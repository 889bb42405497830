using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Obvevo.Core.Pairing;

/// Trava visual: ambos os lados exibem o mesmo código de 6 dígitos após o handshake, e o
/// usuário confere que bate. Mata MITM mesmo com PSK se um peer malicioso passar a
/// validação — detalhado em PROTOCOL.md §4.6.
public static class PairingCode
{
    public const string Label = "OBVEVO-PAIR-CODE-v1";

    public const int Digits = 6;

    /// Producao (PROTOCOL §4.6):
    /// 1. `lo = min(fpA, fpB)`, `hi = max(...)` lexicograficamente u8
    /// 2. `msg = "OBVEVO-PAIR-CODE-v1" || lo || hi`
    /// 3. `h = SHA256(msg)`
    /// 4. `n = u32 big-endian(h[0..4]) % 1_000_000` -> exibido como 6 digitos, zero a esquerda.
    public static byte[] Message(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b)
    {
        // Ordering the fingerprints by unsigned bytes makes the message independent of which side
        // passes which. Both devices then derive the same code.
        var aMenor = a.SequenceCompareTo(b) <= 0;
        var lo = aMenor ? a : b;
        var hi = aMenor ? b : a;

        var label = Encoding.UTF8.GetBytes(PairingCode.Label);
        var msg = new byte[label.Length + lo.Length + hi.Length];
        label.CopyTo(msg, 0);
        lo.CopyTo(msg.AsSpan(label.Length));
        hi.CopyTo(msg.AsSpan(label.Length + lo.Length));
        return msg;
    }

    /// Calcula o código de 6 dígitos a partir das duas fingerprints.
    public static string Compute(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b)
    {
        var h = SHA256.HashData(PairingCode.Message(a, b));
        // Example: if h starts with 00 01 E2 40, the value is 123456 before the modulo.
        var n = BinaryPrimitives.ReadUInt32BigEndian(h) % 1_000_000;
        // "D6" pads with zeros, so 42 is shown as "000042".
        return n.ToString("D6", CultureInfo.InvariantCulture);
    }

    /// Separa o código em duas metades com um espaço para exibição.
    public static string Format(string codigo)
    {
        // For 6 digits the split is 3 + 3, giving "123 456". With an odd length the first half
        // gets the extra character.
        var metade = (codigo.Length + 1) / 2;
        return codigo[..metade] + " " + codigo[metade..];
    }
}
