using System.Net.Security;
using Obvevo.Core.Identity;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace Obvevo.Core.Transport;

/// <summary>Por que a conexão não foi de pé.</summary>
public sealed class PinningException(string message, PinningFailure reason) : Exception(message)
{
    public PinningFailure Reason { get; } = reason;
}

/// <summary>Par já negociado: stream TLS mútuo e fingerprint do outro lado.</summary>
public sealed class ConnectedPeer(SslStream stream, byte[] fingerprint) : IDisposable
{
    public SslStream Stream { get; } = stream;

    /// <summary>SHA-256 do certificado do outro lado, já aceito conforme a chave esperada.</summary>
    public byte[] Fingerprint { get; } = fingerprint;

    public void Dispose() => Stream.Dispose();
}

/// <summary>
/// mTLS sobre TCP: <c>mutual-tls</c> + <c>certificate-pinning</c>.
/// </summary>
/// <remarks>
/// O pinning é sempre por fingerprint do certificado, nunca por nome nem por
/// cadeia: a cadeia é ignorada na negociação e a decisão é tomada depois,
/// comparando a fingerprint apresentada com a esperada.
/// </remarks>
public static class MutualTls
{
    /// <summary>SHA-256 cru do DER do certificado, que é o mesmo para os dois lados conferirem.</summary>
    public static byte[] FingerprintOf(X509Certificate certificate) =>
        System.Security.Cryptography.SHA256.HashData(certificate.GetRawCertData());

    /// <summary>
    /// Conecta e negocia mTLS como cliente; aceita só se o certificado do outro
    /// lado bater com a fingerprint esperada. Sem expectativa, qualquer certificado
    /// apresentado passa, que é o caso dos que ainda vão parear.
    /// </summary>
    public static async Task<ConnectedPeer> ConnectAsync(
        DeviceIdentity identity,
        string host,
        int port,
        byte[]? expectedFingerprint = null,
        CancellationToken cancellationToken = default)
    {
        var tcp = new TcpClient();
        try
        {
            await tcp.ConnectAsync(host, port, cancellationToken);

            // Filled by the validation callback during the handshake; it stays null when the peer
            // presented no certificate, and Confirm then throws NoCertificate.
            byte[]? seen = null;
            var ssl = new SslStream(tcp.GetStream(), leaveInnerStreamOpen: false,
                (_, certificate, _, _) =>
                {
                    // The callback returns true for any chain, so this captured fingerprint is the
                    // only thing that decides acceptance afterwards.
                    if (certificate is not null) seen = FingerprintOf(certificate);
                    // A decisão de aceitar é nossa, depois da negociação, a partir do que foi apresentado.
                    return true;
                });

            try
            {
                await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
                {
                    TargetHost = host,
                    ClientCertificates = [identity.Certificate],
                    // Mutual-tls: o servidor exige o certificado do cliente.
                    EnabledSslProtocols = SslProtocols.Tls13,
                    CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
                }, cancellationToken);

                // The pin is checked only after the handshake completes, so a mismatch surfaces as
                // a PinningException and the stream is disposed by the catch below.
                var accepted = Confirm(seen, expectedFingerprint);
                return new ConnectedPeer(ssl, accepted);
            }
            catch
            {
                // Disposing the SslStream also closes the TCP stream because leaveInnerStreamOpen
                // is false; the outer catch still disposes the TcpClient itself.
                await ssl.DisposeAsync();
                throw;
            }
        }
        catch
        {
            // Covers failures in the connect itself, before any SslStream exists to own the
            // socket.
            tcp.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Negocia mTLS como servidor sobre uma conexão já aceita; com
    /// <paramref name="expectedFingerprint"/>, só aceita o cliente que bater com ela.
    /// </summary>
    public static async Task<ConnectedPeer> AcceptAsync(DeviceIdentity identity, TcpClient client,
        byte[]? expectedFingerprint = null, CancellationToken cancellationToken = default)
    {
        byte[]? seen = null;
        var ssl = new SslStream(client.GetStream(), leaveInnerStreamOpen: false,
            (_, certificate, _, _) =>
            {
                // A decisão de aceitar é nossa, depois do handshake, olhando o
                // que o cliente apresentou.
                if (certificate is not null) seen = FingerprintOf(certificate);
                return true;
            });

        try
        {
            // ClientCertificateRequired makes the client present its certificate, so the seen
            // fingerprint can be checked against the pin.
            await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
            {
                ServerCertificate = identity.Certificate,
                ClientCertificateRequired = true,
                EnabledSslProtocols = SslProtocols.Tls13,
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
            }, cancellationToken);

            // With no expected fingerprint any presented certificate is accepted, but a client
            // that presents none is still refused.
            var accepted = Confirm(seen, expectedFingerprint);
            return new ConnectedPeer(ssl, accepted);
        }
        catch
        {
            await ssl.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// Returns the fingerprint actually seen, never the expected one, so callers store what the
    /// peer really presented.
    /// </summary>
    private static byte[] Confirm(byte[]? seen, byte[]? expected)
    {
        if (seen is null)
            throw new PinningException("o par não apresentou certificado", PinningFailure.NoCertificate);

        // A null expected value skips the comparison; FixedTimeEquals also returns false when
        // lengths differ, so a pin of the wrong size always mismatches.
        if (expected is not null && !System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(seen, expected))
            throw new PinningException(
                $"fingerprint diferente do fixado: {Convert.ToHexStringLower(seen)[..16]}…",
                PinningFailure.FingerprintMismatch);

        return seen;
    }
}
