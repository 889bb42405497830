using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Obvevo.Core.Pairing;

/// <summary>
/// Os CÓDIGOS DE VERIFICAÇÃO do pareamento — os 6 dígitos que os dois aparelhos mostram para o usuário conferir que estão falando com o aparelho certo.
/// O código é uma conta DE EXIBIÇÃO pura, derivada só dos fingerprints; não é segredo.
/// </summary>
/// <remarks>
/// Identidades são os FINGERPRINTS.
/// Porque CADA lado conhece os dois fingerprints, os dois computam a mesma ordem canônica e chegam ao mesmo código.
/// </remarks>
public static class PairingCode
{
    /// <summary>Rótulo do domínio — mudá-lo muda todos os códigos.</summary>
    public const string Label = "OBVEVO-PAIR-CODE-v1";

    /// <summary>Quantidade de dígitos do código.</summary>
    public const int Digits = 6;

    /// <summary>A mensagem canônica do código.</summary>
    /// <remarks>
    /// A ordem canônica é por COMPARAÇÃO DE BYTES, nunca por papel — cliente e servidor chegam ao mesmo texto sem negociar nada.
    /// A comparação não é em tempo constante: os fingerprints não são segredo.
    /// </remarks>
    public static byte[] Message(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b)
    {
        // Ties (equal fingerprints) take a first; the output is the same either way, so the order
        // of the arguments never matters.
        var aPrimeiro = a.SequenceCompareTo(b) <= 0;
        var primeiro = aPrimeiro ? a : b;
        var segundo = aPrimeiro ? b : a;

        // A different label than PairingProof keeps the code separate from the proof even over the
        // same fingerprints.
        var label = Encoding.UTF8.GetBytes(Label);
        var mensagem = new byte[label.Length + primeiro.Length + segundo.Length];
        label.CopyTo(mensagem, 0);
        primeiro.CopyTo(mensagem.AsSpan(label.Length));
        segundo.CopyTo(mensagem.AsSpan(label.Length + primeiro.Length));
        return mensagem;
    }

    /// <summary>O código: <c>uint32 BE</c> dos 4 bytes iniciais do SHA-256(mensagem) <c>mod 1000000</c>, zero-padded.</summary>
    /// <remarks>O viés do módulo (2³² não é múltiplo de 1000000) é desprezível para conferência visual.</remarks>
    public static string Compute(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b)
    {
        var digest = SHA256.HashData(Message(a, b));
        // Takes the first 4 digest bytes as a big-endian uint32 and keeps the remainder modulo
        // 1,000,000; for example, 0x01000000 = 16,777,216 gives 777216.
        var valor = BinaryPrimitives.ReadUInt32BigEndian(digest) % 1_000_000;
        // D6 pads with zeros, so a value of 42 is shown as "000042" and the code always has 6
        // digits.
        return valor.ToString("D6", CultureInfo.InvariantCulture);
    }

    /// <summary>Formata para EXIBIÇÃO — <c>"481 922"</c>, para o usuário conferir os dois aparelhos.</summary>
    public static string Format(string codigo)
    {
        // Splits at the rounded-up middle: 6 digits give "481 922", while an odd length puts the
        // extra digit in the first half.
        var metade = (codigo.Length + 1) / 2;
        return codigo[..metade] + " " + codigo[metade..];
    }
}
