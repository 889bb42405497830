using System.Security.Cryptography;
using System.Text;

namespace Obvevo.Core.Pairing;

/// Prova de posse do pre-shared no pareamento: `HMAC-SHA256(key=token,
/// msg="OBVEVO-PAIR-v1" || serverFingerprint(32) || clientFingerprint(32))`.
/// Vincula a prova ao certificado TLS do peer — quem não está no meio (esta exigência
/// elimina MITM no canal de pareamento) prova posse do PSK pelo QR. PROTOCOL §4.6.
public static class PairingProof
{
    /// <summary>
    /// Both sides must use this exact label; changing it changes every proof.
    /// </summary>
    public const string Label = "OBVEVO-PAIR-v1";

    /// Compute the proof bytes.
    public static byte[] Compute(
        ReadOnlySpan<byte> token,
        ReadOnlySpan<byte> serverFingerprint,
        ReadOnlySpan<byte> clientFingerprint)
    {
        // The parts are joined with no length prefixes. The split between the two fingerprints
        // stays unambiguous only if they have a fixed size.
        var label = Encoding.UTF8.GetBytes(PairingProof.Label);
        var message = new byte[label.Length + serverFingerprint.Length + clientFingerprint.Length];
        label.CopyTo(message, 0);
        serverFingerprint.CopyTo(message.AsSpan(label.Length));
        clientFingerprint.CopyTo(message.AsSpan(label.Length + serverFingerprint.Length));
        // The token is the HMAC key. Server and client order matters: swapping the fingerprints
        // yields a different proof.
        return HMACSHA256.HashData(token, message);
    }

    /// Verificação constant-time contra um `proof` recebido.
    public static bool Verify(
        ReadOnlySpan<byte> proof,
        ReadOnlySpan<byte> token,
        ReadOnlySpan<byte> serverFingerprint,
        ReadOnlySpan<byte> clientFingerprint)
        => CryptographicOperations.FixedTimeEquals(
            proof,
            PairingProof.Compute(token, serverFingerprint, clientFingerprint));
}
