/*
 * Checks an offline license certificate of the form prefix.body.signature. It splits the text,
 * decodes both parts with Base64Url, and reads the body into a CertificatePayload. It then looks
 * up a public key by the payload's KeyId and checks the Ed25519 signature over the prefix and
 * encoded body. Finally it matches the product and install key. The checks run in a fixed order,
 * so the first one that fails sets the CertificateFailure returned through CertificateCheck.Ruim.
 */
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Obvevo.Core.Licensing;

/// <summary>Carga útil do certificado que o backend assina.</summary>
public sealed record CertificatePayload(
    [property: System.Text.Json.Serialization.JsonPropertyName("v")] int V,
    [property: System.Text.Json.Serialization.JsonPropertyName("keyId")] string KeyId,
    [property: System.Text.Json.Serialization.JsonPropertyName("licenseId")] string LicenseId,
    [property: System.Text.Json.Serialization.JsonPropertyName("activationId")] string ActivationId,
    [property: System.Text.Json.Serialization.JsonPropertyName("product")] string Product,
    [property: System.Text.Json.Serialization.JsonPropertyName("type")] string Type,
    [property: System.Text.Json.Serialization.JsonPropertyName("installKey")] string InstallKey,
    [property: System.Text.Json.Serialization.JsonPropertyName("issuedAt")] long IssuedAt,
    [property: System.Text.Json.Serialization.JsonPropertyName("recheckAfter")] long RecheckAfter)
{
    /// <summary>
    /// IssuedAt and RecheckAfter are Unix seconds; FromUnixTimeSeconds throws
    /// ArgumentOutOfRangeException for values outside the DateTimeOffset range.
    /// </summary>
    public DateTimeOffset IssuedAtDate => DateTimeOffset.FromUnixTimeSeconds(IssuedAt);
    public DateTimeOffset RecheckAfterDate => DateTimeOffset.FromUnixTimeSeconds(RecheckAfter);
}

/// <summary>Resultado de conferir um certificado no aparelho.</summary>
public sealed record CertificateCheck(bool Ok, CertificatePayload? Payload, CertificateFailure Failure)
{
    /// <summary>
    /// Failure is still set to Malformed on success, so Motivo reads "malformed" here too; callers
    /// must look at Ok before Motivo.
    /// </summary>
    public static CertificateCheck Bom(CertificatePayload payload) =>
        new(true, payload, CertificateFailure.Malformed);

    public static CertificateCheck Ruim(CertificateFailure motivo) =>
        new(false, null, motivo);

    /// <summary>
    /// Any failure value not listed, Malformed included, falls to "malformed".
    /// </summary>
    public string Motivo => Failure switch
    {
        CertificateFailure.UnknownKey => "unknown_key",
        CertificateFailure.BadSignature => "bad_signature",
        CertificateFailure.WrongProduct => "wrong_product",
        CertificateFailure.WrongInstall => "wrong_install",
        _ => "malformed",
    };
}

/// <summary>
/// Conferência do certificado offline, com a assinatura Ed25519 do serviço.
/// </summary>
public static class LicenseCertificate
{
    public const int Version = 1;
    public const string Prefix = "afyc1";

    /// <summary>Chaves públicas dos certificados, por identificador de chave. Uma só chave hoje.</summary>
    public static readonly IReadOnlyDictionary<string, byte[]> TrustedKeys =
        new Dictionary<string, byte[]>(StringComparer.Ordinal)
        {
            ["k1"] = Convert.FromHexString("0000000000000000000000000000000000000000000000000000000000000000"),
        };

    /// <param name="certificado">O certificado inteiro, tal como sai do serviço (afyc1.&lt;corpo&gt;.&lt;assinatura&gt;).</param>
    /// <param name="produto">Produto em uso. Um Windows não aceita o certificado de um iPhone.</param>
    /// <param name="installKey">Identificador do aparelho ao qual o certificado está atado.</param>
    public static CertificateCheck Verificar(
        string certificado,
        string produto,
        string installKey,
        IReadOnlyDictionary<string, byte[]>? chaves = null)
    {
        // A caller-supplied dictionary replaces TrustedKeys entirely rather than adding to it.
        var chaves_ = chaves ?? TrustedKeys;
        // Exactly three dot-separated parts are required: "afyc1.abc.def" passes this test, while
        // "afyc1.abc" or a fourth segment is Malformed.
        var partes = certificado.Trim().Split('.');
        if (partes.Length != 3 || partes[0] != Prefix)
            return CertificateCheck.Ruim(CertificateFailure.Malformed);

        // Decodificar returns null when the length leaves a remainder of 1 mod 4 or the characters
        // are not valid Base64.
        var corpoBruto = Base64Url.Decodificar(partes[1]);
        var assinaturaBruta = Base64Url.Decodificar(partes[2]);
        if (corpoBruto is null || assinaturaBruta is null)
            return CertificateCheck.Ruim(CertificateFailure.Malformed);

        CertificatePayload? carga;
        try
        {
            // Deserializes straight from the UTF-8 bytes, with names taken from the
            // JsonPropertyName attributes.
            carga = JsonSerializer.Deserialize<CertificatePayload>(corpoBruto);
        }
        catch (JsonException)
        {
            return CertificateCheck.Ruim(CertificateFailure.Malformed);
        }
        // A body that is the JSON literal null deserializes to null, which is rejected here along
        // with any other version or an empty key id.
        if (carga is null || carga.V != Version || string.IsNullOrEmpty(carga.KeyId))
            return CertificateCheck.Ruim(CertificateFailure.Malformed);

        // An unknown key id is reported before any signature work is done.
        if (!chaves_.TryGetValue(carga.KeyId, out var publica))
            return CertificateCheck.Ruim(CertificateFailure.UnknownKey);

        // The signed message is the prefix, a dot and the body exactly as it was sent in base64url
        // text, not the decoded JSON, so re-encoding the payload would not rebuild it.
        var assinado = Encoding.UTF8.GetBytes($"{Prefix}.{partes[1]}");
        if (!Conferir(assinado, assinaturaBruta, publica))
            return CertificateCheck.Ruim(CertificateFailure.BadSignature);

        // Product and install key are compared only after the signature holds, so these two
        // reasons appear only for authentic certificates; ordinal comparison is case-sensitive.
        if (!string.Equals(carga.Product, produto, StringComparison.Ordinal))
            return CertificateCheck.Ruim(CertificateFailure.WrongProduct);
        if (!string.Equals(carga.InstallKey, installKey, StringComparison.Ordinal))
            return CertificateCheck.Ruim(CertificateFailure.WrongInstall);

        return CertificateCheck.Bom(carga);
    }

    private static bool Conferir(byte[] mensagem, byte[] assinatura, byte[] publica)
    {
        // Ed25519 public keys are 32 bytes and signatures 64; other lengths are rejected before
        // BouncyCastle sees them.
        if (publica.Length != 32 || assinatura.Length != 64)
            return false;
        try
        {
            var parametros = new Ed25519PublicKeyParameters(publica, 0);
            var conferidor = new Ed25519Signer();
            conferidor.Init(forSigning: false, parametros);
            conferidor.BlockUpdate(mensagem, 0, mensagem.Length);
            return conferidor.VerifySignature(assinatura);
        }
        catch (Exception)
        {
            // Any exception while parsing the key or verifying counts as a bad signature instead
            // of escaping Verificar.
            return false;
        }
    }
}
