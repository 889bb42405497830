using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Obvevo.Core.Identity;

/// <summary>
/// Identidade deste aparelho: um certificado X.509 autoassinado, gerado uma vez e guardado.
///
/// <para>A chave privada mora aqui e nunca sai. O celular, no pareamento, recebe o certificado e
/// passa a amarrar o TLS a ele: cada conexão futura tem de apresentar <b>esta</b> chave, não uma
/// qualquer. Sem isso, quem visse o QR (perdido, fotografado no ponto) poderia parear como o aparelho
/// verdadeiro — o TLS sozinho só garantiria que a conversa é privada, e justamente contra quem não foi
/// pareado, que é o atacante ali.</para>
/// </summary>
public sealed class DeviceIdentity
{
    public const string CommonName = "Obvevo Device";

    private DeviceIdentity(X509Certificate2 certificate, byte[] fingerprint, string deviceId)
    {
        Certificate = certificate;
        Fingerprint = fingerprint;
        DeviceId = deviceId;
    }

    public X509Certificate2 Certificate { get; }

    /// <summary>SHA-256 do certificado em DER — o que o celular guarda e compara.</summary>
    public byte[] Fingerprint { get; }

    public string DeviceId { get; }

    /// <param name="agora">
    /// Somente teste: fixa o início da validade do certificado. Em produção, sempre o padrão (relógio atual).
    /// </param>
    public static DeviceIdentity Generate(DateTimeOffset? agora = null)
    {
        // A UTC time is used so the validity window does not depend on the local time zone.
        var inicio = agora ?? DateTimeOffset.UtcNow;
        using var chave = ECDsa.Create(ECCurve.NamedCurves.nistP256);

        var request = new CertificateRequest(
            $"CN={CommonName}", chave, HashAlgorithmName.SHA256)
        {
            CertificateExtensions =
            {
                // Autoassinado, sem âncora de confiança: só serve para identificar e para o TLS,
                // que é exatamente o uso dele. Não serve para assinar nada mais.
                new X509BasicConstraintsExtension(false, false, 0, true),
                new X509KeyUsageExtension(
                    X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyAgreement, true),
            },
        };
        // These EKU OIDs are TLS server and client authentication, so the same certificate can
        // serve on either side of a connection.
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new("1.3.6.1.5.5.7.3.1"), new("1.3.6.1.5.5.7.3.2") }, false));

        // A random 16-byte serial keeps two generated certificates from sharing an
        // issuer-and-serial pair, even with the same name and start time.
        var serial = RandomNumberGenerator.GetBytes(16);
        using var temp = request.Create(
            request.SubjectName, X509SignatureGenerator.CreateForECDsa(chave),
            inicio - ToleranciaDeRelogio, inicio + Validade, serial);

        // Exportar em PFX e recarregar dá um certificado com a chave privada exportável,
        // independente da chave e do certificado temporários acima, que são descartados.
        var certificado = X509CertificateLoader.LoadPkcs12(
            temp.CopyWithPrivateKey(chave).Export(X509ContentType.Pfx),
            null, X509KeyStorageFlags.Exportable);

        // The fingerprint is taken over the DER bytes of the final certificate, so it matches
        // FingerprintOf applied to the same certificate on the peer side.
        var fingerprint = SHA256.HashData(certificado.RawDataMemory.ToArray());
        return new DeviceIdentity(certificado, fingerprint, Protocol.DeviceId.FromFingerprint(fingerprint));
    }

    /// <summary>Onde as chaves moram: junto do resto do estado do programa, no perfil do usuário.</summary>
    public static string DefaultPath =>
        Path.Combine(PastaDeDados.Roaming, "Obvevo", "identity.pfx");

    /// <summary>
    /// Lê a identidade guardada ou cria uma nova (e passa a guardar).
    ///
    /// <para>Guardada sem senha: o arquivo já mora na pasta do usuário, e qualquer segredo que
    /// acompanhasse ficaria escrito ao lado — proteção de mentira. Quem tem acesso à máquina como
    /// esse usuário já tem tudo o que o certificado daria mesmo.</para>
    /// </summary>
    public static DeviceIdentity LoadOrCreate(string? caminho = null)
    {
        caminho ??= DefaultPath;

        if (File.Exists(caminho))
        {
            try
            {
                var cert = X509CertificateLoader.LoadPkcs12(
                    File.ReadAllBytes(caminho), null, X509KeyStorageFlags.Exportable);
                // The fingerprint is recomputed from the loaded certificate rather than stored, so
                // it can never drift from the certificate bytes.
                var fp = SHA256.HashData(cert.RawDataMemory.ToArray());
                return new DeviceIdentity(cert, fp, Protocol.DeviceId.FromFingerprint(fp));
            }
            catch (Exception ex) when (ex is CryptographicException or IOException)
            {
                // Corrompida: sem identidade não há conexão TLS possível. Regenerar é a única saída,
                // mas avisa — todo celular já pareado vai precisar parear de novo.
                Console.Error.WriteLine($"[identidade] ilegível, gerando outra: {ex.Message}");
            }
        }

        // Reaching this point with an existing file means it was unreadable, and the new identity
        // overwrites it.
        var nova = Generate();
        Directory.CreateDirectory(Path.GetDirectoryName(caminho)!);
        // The export includes the private key, so the file alone is enough to restore the
        // identity.
        File.WriteAllBytes(caminho, nova.Certificate.Export(X509ContentType.Pfx));
        return nova;
    }

    public static byte[] FingerprintOf(X509Certificate2 certificado) =>
        SHA256.HashData(certificado.RawDataMemory.Span);

    /// <summary>
    /// NotBefore já nasce em retrocesso: um relógio torto no celular não pode julgar o certificado
    /// "ainda inválido". A validade longa é de propósito — se a chave vazar, o aparelho é despareado,
    /// não renovado a cada tanto.
    /// </summary>
    private static readonly TimeSpan ToleranciaDeRelogio = TimeSpan.FromHours(24);
    /// <summary>
    /// A certificate outliving this window would need regenerating, and that forces every paired
    /// phone to pair again.
    /// </summary>
    private static readonly TimeSpan Validade = TimeSpan.FromDays(365 * 10);
}

/// <summary>
/// Um aparelho confiável: o identificador que aparece em log, a impressão digital registrada no
/// pareamento e o nome que o usuário reconhece.
///
/// <para>A impressão digital fica guardada para a checagem ser por <i>igualdade de valor</i> e não
/// por "já vi esse": quem volta tem de apresentar um certificado com o mesmo SHA-256.</para>
/// </summary>
/// <param name="UsbSerials">Seriais USB ligados a este pareamento; nulo quando não há.</param>
/// <param name="ScreenUsbAuto">O que este pareamento permite para a tela por USB; nulo em pareamentos que não o definem.</param>
public sealed record TrustedPeer(
    [property: System.Text.Json.Serialization.JsonPropertyName("deviceId")] string DeviceId,
    [property: System.Text.Json.Serialization.JsonPropertyName("fingerprintHex")] string FingerprintHex,
    [property: System.Text.Json.Serialization.JsonPropertyName("displayName")] string DisplayName,
    [property: System.Text.Json.Serialization.JsonPropertyName("platform")] string Platform,
    [property: System.Text.Json.Serialization.JsonPropertyName("pairedAt")] DateTimeOffset PairedAt,
    [property: System.Text.Json.Serialization.JsonPropertyName("usbSerials")]
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<string>? UsbSerials = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("screenUsbAuto")]
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    bool? ScreenUsbAuto = null
);

public sealed class UnknownPeerException : Exception
{
    public string DeviceId { get; }
}
