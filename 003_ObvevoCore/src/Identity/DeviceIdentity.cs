using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Obvevo.Core.Protocol;

namespace Obvevo.Core.Identity;

/// <summary>Identidade do aparelho: certificado P-256 autoassinado + id derivado da
/// impressão digital. Só a chave pública sai do aparelho — o .pfx nunca é exibido
/// nem logado.</summary>
public sealed class DeviceIdentity
{
    public const string CommonName = "Obvevo Device";

    private DeviceIdentity(X509Certificate2 certificate, byte[] fingerprint, string deviceId)
    {
        Certificate = certificate;
        Fingerprint = fingerprint;
        DeviceId = deviceId;
    }

    /// <summary>Certificado com a chave privada ECDSA em memória (Exportable).</summary>
    public X509Certificate2 Certificate { get; }

    /// <summary>SHA-256 do DER do certificado.</summary>
    public byte[] Fingerprint { get; }

    /// <summary>Id derivado da impressão digital; o celular valida o match com o cert.</summary>
    public string DeviceId { get; }

    /// <summary>Margem de relógio para trás do <c>NotBefore</c>, para um aparelho em
    /// outro fuso ou com a data errada não recusar o certificado.</summary>
    private static readonly TimeSpan ToleranciaDeRelogio = TimeSpan.FromHours(24);

    /// <summary>Validade longa: a identidade é autoassinada.</summary>
    private static readonly TimeSpan Validade = TimeSpan.FromDays(3650);

    /// <summary>Gera uma identidade nova: par P-256 e certificado autoassinado para
    /// autenticação de servidor e de cliente.</summary>
    public static DeviceIdentity Generate(DateTimeOffset? agora = null)
    {
        // UTC reference. NotBefore and NotAfter are derived from it.
        var referencia = agora ?? DateTimeOffset.UtcNow;
        using var chave = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // End-entity certificate: not a CA, with no path length.
        var pedido = new CertificateRequest(
            $"CN={CommonName}", chave, HashAlgorithmName.SHA256)
        {
            CertificateExtensions =
            {
                new X509BasicConstraintsExtension(false, false, 0, true),
                new X509KeyUsageExtension(
                    X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyAgreement,
                    critical: true),
            }
        };

        // Server and client auth, so the same certificate serves either side of a TLS connection.
        pedido.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection
            {
                new Oid("1.3.6.1.5.5.7.3.1"), // autenticação de servidor
                new Oid("1.3.6.1.5.5.7.3.2"), // autenticação de cliente
            },
            critical: false));

        // Example: generated at noon, it is valid from noon the day before for 3650 days. The
        // serial is 16 random bytes.
        var cert = pedido.Create(pedido.SubjectName, X509SignatureGenerator.CreateForECDsa(chave),
            referencia - ToleranciaDeRelogio, referencia + Validade, RandomNumberGenerator.GetBytes(16));
        try
        {
            // Reexportado e recarregado para a chave privada ficar exportável em memória.
            using var semSenha = cert.CopyWithPrivateKey(chave);
            var cargaExportavel = X509CertificateLoader.LoadPkcs12(semSenha.Export(X509ContentType.Pfx), null,
                X509KeyStorageFlags.Exportable);
            // Same hash as FingerprintOf: SHA-256 over the DER bytes.
            var fingerprint = SHA256.HashData(cargaExportavel.RawDataMemory.ToArray());
            return new DeviceIdentity(cargaExportavel, fingerprint,
                Core.Protocol.DeviceId.FromFingerprint(fingerprint));
        }
        finally
        {
            // Only the original is disposed. The returned identity holds the reloaded instance.
            cert.Dispose();
        }
    }

    public static string DefaultPath => Path.Combine(
        PastaDeDados.Roaming,
        "Obvevo", "identity.pfx");

    /// <summary>Carrega o <c>.pfx</c> do disco ou gera um novo na primeira execução.</summary>
    public static DeviceIdentity LoadOrCreate(string? caminho = null)
    {
        caminho ??= DefaultPath;
        // An unreadable file leads to a new identity, which means a new fingerprint and so a new
        // DeviceId.
        if (File.Exists(caminho))
        {
            try
            {
                var cert = X509CertificateLoader.LoadPkcs12(File.ReadAllBytes(caminho), null,
                    X509KeyStorageFlags.Exportable);
                var fingerprint = SHA256.HashData(cert.RawDataMemory.ToArray());
                return new(cert, fingerprint, Core.Protocol.DeviceId.FromFingerprint(fingerprint));
            }
            catch (Exception falha) when (falha is System.Security.Cryptography.CryptographicException or IOException)
            {
                Console.Error.WriteLine($"[identidade] ilegível, gerando outra: {falha.Message}");
            }
        }

        var novo = Generate();
        Directory.CreateDirectory(Path.GetDirectoryName(caminho)!);
        // Overwrites any unreadable file at the same path.
        File.WriteAllBytes(caminho, novo.Certificate.Export(X509ContentType.Pfx));
        return novo;
    }

    /// <summary>SHA-256 do DER de um certificado.</summary>
    public static byte[] FingerprintOf(X509Certificate2 certificado)
        => SHA256.HashData(certificado.RawDataMemory.Span);
}
