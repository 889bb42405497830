using System.Security.Cryptography;
using System.Text;

namespace Obvevo.Core.Pairing;

/// <summary>
/// A PROVA DE POSSE do token: quem prova que leu o QR é quem tem o token do pareamento.
/// </summary>
/// <remarks>
/// A prova é um HMAC-SHA256 com o token como chave sobre rótulo ‖ fingerprint do servidor ‖ fingerprint do cliente.
/// Sem o token no HMAC, qualquer aparelho na rede forjaria a prova; sem os fingerprints, a rede ativa trocaria as pontas.
/// </remarks>
public static class PairingProof
{
    /// <summary>Rótulo de domínio da prova — imutável.</summary>
    public const string Label = "OBVEVO-PAIR-v1";

    /// <summary>A prova a enviar no <c>pair.request</c>.</summary>
    /// <param name="token">O secret do QR, já decodificado do base64url.</param>
    /// <param name="serverFingerprint">O fingerprint do servidor (do QR).</param>
    /// <param name="clientFingerprint">O fingerprint do cliente.</param>
    public static byte[] Compute(ReadOnlySpan<byte> token, ReadOnlySpan<byte> serverFingerprint, ReadOnlySpan<byte> clientFingerprint)
    {
        // The label puts this HMAC in its own domain, so it cannot be reused as a pairing code or
        // any other MAC over the same fingerprints.
        var label = Encoding.UTF8.GetBytes(Label);
        // The fields are concatenated with no length prefixes; their boundaries stay fixed only
        // while both fingerprints keep a constant length.
        var buffer = new byte[label.Length + serverFingerprint.Length + clientFingerprint.Length];
        label.CopyTo(buffer, 0);
        serverFingerprint.CopyTo(buffer.AsSpan(label.Length));
        clientFingerprint.CopyTo(buffer.AsSpan(label.Length + serverFingerprint.Length));
        // The token is the HMAC key; anyone without it cannot produce a valid proof for this pair
        // of fingerprints.
        return HMACSHA256.HashData(token, buffer);
    }

    /// <summary>Confere uma prova recebida, em tempo constante.</summary>
    public static bool Verify(ReadOnlySpan<byte> proof, ReadOnlySpan<byte> token, ReadOnlySpan<byte> serverFingerprint, ReadOnlySpan<byte> clientFingerprint) =>
        CryptographicOperations.FixedTimeEquals(proof, Compute(token, serverFingerprint, clientFingerprint));
}
