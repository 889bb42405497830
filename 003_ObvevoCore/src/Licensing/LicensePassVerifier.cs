namespace Obvevo.Core.Licensing;

using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

using Obvevo.Core.Protocol;

using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

using static Obvevo.Core.Protocol.LicenseProtocol;

/// <summary>
/// Conferência DETERMINÍSTICA do passe, nesta ordem: parse, chave conhecida,
/// assinatura, campos, aparelho, validade. SEM rede, SEM disco, SEM estado:
/// entra passe + aparelho + instante + chaves, sai veredito.
/// </summary>
public static class LicensePassVerifier
{
    /// <summary>Tamanho máximo do keyId.</summary>
    private const int MaxKeyIdLength = 64;

    /// <summary>
    /// Valida o passe: decodifica o envelope v1, acha a chave, confere a
    /// assinatura contra os bytes brutos recebidos, bate o aparelho e confere
    /// a validade com <c>ValidUntil</c> + <see cref="LicenseProtocol.ClockSkewSeconds"/>.
    /// </summary>
    /// <param name="passe">Texto do passe exatamente como veio: espaços nas extremidades são outro passe.</param>
    /// <param name="peerDeviceId">DeviceId esperado no passe.</param>
    /// <param name="agora">Instante atual, na mesma escala de <c>ValidUntil</c>.</param>
    /// <param name="chaves">Chaves aceitas, por id; o padrão é <see cref="LicenseCertificate.TrustedKeys"/>.</param>
    public static LicensePassCheck Verificar(
        string? passe, string peerDeviceId, long agora, IReadOnlyDictionary<string, byte[]>? chaves = null)
    {
        // A null dictionary falls back to the built-in trusted keys.
        chaves ??= LicenseCertificate.TrustedKeys;
        // The length cap is applied before Split, so oversized input is never split.
        if (passe is null || passe.Length > MaxPassLength) return Ruim(LicensePassFailure.Malformed);

        // Régua fixa: três pedaços, só o prefixo `afyp1` passa.
        var pedacos = passe.Split('.');
        // "a.b.c.d" splits into four pieces and is rejected.
        if (pedacos.Length != 3 || pedacos[0] != LicenseProtocol.PassPrefix)
            return Ruim(LicensePassFailure.Malformed);

        var claimsBruto = DecodificarCanonico(pedacos[1]);
        var assinatura = DecodificarCanonico(pedacos[2]);
        if (claimsBruto is null || assinatura is null) return Ruim(LicensePassFailure.Malformed);
        // An Ed25519 signature is always exactly 64 bytes.
        if (assinatura.Length != LicenseProtocol.SignatureBytes) return Ruim(LicensePassFailure.Malformed);

        JsonObject? claims;
        try
        {
            // The strict decoder throws on invalid UTF-8. Its exception derives from
            // ArgumentException, so it ends up as Malformed.
            claims = JsonNode.Parse(Utf8Estrito.GetString(claimsBruto)) as JsonObject;
            _ = claims?.Count; // encostar a raiz para capturar "raiz não é um objeto".
        }
        catch (Exception e) when (e is JsonException or System.ArgumentException or InvalidOperationException)
        {
            return Ruim(LicensePassFailure.Malformed);
        }

        if (claims is null) return Ruim(LicensePassFailure.Malformed);

        // Only version 1 is accepted. A missing or non-numeric "v" is malformed too.
        if (DragProtocol.Numero(claims["v"]) != LicenseProtocol.PassVersion)
            return Ruim(LicensePassFailure.Malformed);

        var keyId = ClipboardPush.Texto(claims["keyId"]);
        // An empty keyId is malformed rather than a failed lookup.
        if (keyId is null || keyId.Length == 0) return Ruim(LicensePassFailure.Malformed);

        // Chave desconhecida PRIMEIRO, antes de olhar a forma dos claims ou a
        // assinatura.
        if (!chaves.TryGetValue(keyId, out var publica))
            return Ruim(LicensePassFailure.UnknownKey);

        // Assinatura sobre os BYTES BRUTOS recebidos, não sobre uma canonização
        // refeita.
        if (!Conferir(Encoding.UTF8.GetBytes(LicenseProtocol.PassPrefix + "." + pedacos[1]),
                assinatura, publica))
            return Ruim(LicensePassFailure.BadSignature);

        // Fields are validated only after the signature, so a forged pass reports BadSignature and
        // never Malformed. A trusted key whose id is longer than 64 characters still fails here as
        // Malformed.
        var campos = Campos(claims, keyId);
        if (campos is null) return Ruim(LicensePassFailure.Malformed);

        // Aparelho errado antes do relógio.
        if (!string.Equals(campos.DeviceId, peerDeviceId, StringComparison.Ordinal))
            return Ruim(LicensePassFailure.WrongDevice);

        // The deadline is inclusive. With ValidUntil 1000, agora 87400 still passes and 87401 is
        // expired.
        if (agora > campos.ValidUntil + ClockSkewSeconds)
            return Ruim(LicensePassFailure.Expired);

        return LicensePassCheck.Bom(campos);
    }

    /// <summary>
    /// Se o passe não basta: só um passe válido de tipo <c>licensed</c> dispensa
    /// a liberação; <c>trial</c> ou falha exigem.
    /// </summary>
    public static bool PrecisaDeLiberacao(
        string? passe, string peerDeviceId, long agora, IReadOnlyDictionary<string, byte[]>? chaves = null)
    {
        var check = Verificar(passe, peerDeviceId, agora, chaves);
        // Claims is non-null whenever Ok is true.
        return !check.Ok || check.Claims!.Kind != "licensed";
    }

    private static LicensePassCheck Ruim(LicensePassFailure motivo) => LicensePassCheck.Ruim(motivo);

    /// <summary>
    /// Campos exigidos pelo formato v1. Nenhum é adivinhado nem completado por
    /// padrão: se vier estranho, o passe inteiro é inválido.
    /// </summary>
    private static LicensePassClaims? Campos(JsonObject claims, string keyId)
    {
        if (keyId.Length > MaxKeyIdLength) return null;
        var activationId = ClipboardPush.Texto(claims["activationId"]);
        // Hex digits are accepted in either case.
        if (activationId is null || !Uuid.IsMatch(activationId)) return null;
        var deviceId = ClipboardPush.Texto(claims["deviceId"]);
        if (deviceId is null || !DeviceIdValido(deviceId)) return null;
        var tipo = ClipboardPush.Texto(claims["kind"]);
        // Only these two kinds are accepted, and the comparison is case-sensitive.
        if (tipo is not ("licensed" or "trial")) return null;
        if (DragProtocol.InteiroNaoNegativo(claims["issuedAt"]) is not { } emitido
            || DragProtocol.InteiroNaoNegativo(claims["validUntil"]) is not { } ate)
            return null;
        // Plataforma desconhecida NÃO invalida o passe: cai em "unknown",
        // para nunca travar aparelho novo.
        var plataforma = ClipboardPush.Texto(claims["platform"]);
        // Any value outside Plataformas, or a missing one, becomes "unknown".
        var canonica = plataforma is not null && System.Array.Exists(Plataformas, p => p == plataforma)
            ? plataforma
            : "unknown";
        return new LicensePassClaims(
            V: PassVersion,
            KeyId: keyId,
            ActivationId: activationId,
            DeviceId: deviceId,
            Platform: canonica,
            Kind: tipo,
            IssuedAt: emitido,
            ValidUntil: ate);
    }

    /// <summary>
    /// The id must be exactly 26 characters from A-Z and 2-7. Lowercase letters and the digits 0,
    /// 1, 8 and 9 fail.
    /// </summary>
    private static bool DeviceIdValido(string texto) =>
        texto.Length == 26 && texto.All(c => (c >= 'A' && c <= 'Z') || (c >= '2' && c <= '7'));

    /// <summary>
    /// Base64url canônico: só o alfabeto URL-safe, e os bytes decodificados
    /// têm de recodificar exatamente no mesmo texto.
    /// </summary>
    /// <returns>Os bytes; <c>null</c> se o texto não for a codificação canônica deles.</returns>
    internal static byte[]? DecodificarCanonico(string texto)
    {
        // Unpadded base64 never has a length of 4n+1, because the last character would carry only
        // 6 bits.
        if (texto.Length % 4 == 1) return null;
        foreach (var c in texto)
        {
            bool ok = (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z')
                   || (c >= '0' && c <= '9') || c == '-' || c == '_';
            if (!ok) return null;
        }

        var bytes = Base64Url.Decodificar(texto);
        // The round trip rejects set trailing bits, so each byte string has exactly one accepted
        // text. "AB" decodes to the same byte as "AA" but re-encodes to "AA", so it is rejected.
        if (bytes is null || Base64Url.Codificar(bytes) != texto) return null;
        return bytes;
    }

    private static bool Conferir(byte[] mensagem, byte[] assinatura, byte[] publica)
    {
        // An Ed25519 public key is 32 bytes, and any other size fails without reaching the
        // library.
        if (publica.Length != 32 || assinatura.Length != 64) return false;
        try
        {
            var verificador = new Ed25519Signer();
            verificador.Init(forSigning: false, new Ed25519PublicKeyParameters(publica, 0));
            verificador.BlockUpdate(mensagem, 0, mensagem.Length);
            return verificador.VerifySignature(assinatura);
        }
        catch (System.Exception)
        {
            // Any exception from the library is treated as a signature that does not verify.
            return false;
        }
    }

    /// <summary>UTF-8 ESTRITO: byte fora do válido vira falha de parse.</summary>
    private static readonly UTF8Encoding Utf8Estrito = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    private static readonly Regex Uuid = new(
        "^[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}$",
        RegexOptions.CultureInvariant);

    private static readonly string[] Plataformas = ["macos", "windows", "ios", "android", "unknown"];
}
