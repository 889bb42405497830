namespace Obvevo.Core.Protocol;

using System.Text.Json.Nodes;

using Obvevo.Core.Licensing;

/// <summary>
/// Tipos de mensagem do canal de licença.
/// </summary>
public static class LicenseMessageType
{
    /// <summary>Prova assinada de aparelho licenciado.</summary>
    public const string Pass = "license.pass";

    /// <summary>Bilhete de adoção de uma licença.</summary>
    public const string Adopt = "license.adopt";

    /// <summary>O tipo pertence ao canal de licença?</summary>
    public static bool IsLicense(string tipo) => tipo == Pass || tipo == Adopt;
}

/// <summary>
/// Regras do protocolo de licença que são sintaxe pura: olham as capacidades
/// anunciadas e a forma de um passe, sem assinatura nem chave.
/// </summary>
public static class LicenseProtocol
{
    /// <summary>Prefixo do passe.</summary>
    public const string PassPrefix = "afyp1";

    /// <summary>Prefixo do certificado.</summary>
    public const string CertificatePrefix = "afyc1";

    /// <summary>Versão do formato assinado.</summary>
    public const int PassVersion = 1;

    /// <summary>
    /// Folga para uma licença recém-expirada: os relógios dos dois aparelhos não
    /// precisam concordar ao segundo.
    /// </summary>
    public const int ClockSkewSeconds = 86_400; // 1 dia

    /// <summary>Tamanho máximo aceito de um passe.</summary>
    public const int MaxPassLength = 2048;

    /// <summary>Tamanho de uma assinatura Ed25519 crua (RFC 8032).</summary>
    public const int SignatureBytes = 64;

    /// <summary>
    /// Tamanho mínimo de um bilhete de adoção, em base64url.
    /// </summary>
    public const int MinTicketLength = 16;

    /// <inheritdoc cref="MinTicketLength"/>
    public const int MaxTicketLength = 512;

    /// <summary>
    /// O par sabe aceitar uma licença se a anunciou?
    /// </summary>
    public static bool ParLeLicensePass(System.Collections.Generic.IEnumerable<string> capacidadesDoPar)
        => System.Linq.Enumerable.Any(capacidadesDoPar, c =>
            c == LicenseMessageType.Pass || c == LicenseMessageType.Adopt);

    /// <summary>
    /// O par sabe receber um bilhete de adoção? Aqui só se lê que o par se
    /// disse apto.
    /// </summary>
    public static bool ParLeLicenseAdopt(System.Collections.Generic.IEnumerable<string> capacidadesDoPar)
        => System.Linq.Enumerable.Contains(capacidadesDoPar, LicenseMessageType.Adopt);

    /// <summary>
    /// O texto tem a FORMA de um passe? Seletor por prefixo e alfabeto, só isso.
    /// Barato, sem alocar.
    /// </summary>
    public static bool TemFormaDePasse(string? texto)
    {
        // Null and oversized text are rejected before any scanning, so the check stays cheap on
        // large input.
        if (texto is null || texto.Length > MaxPassLength) return false;
        if (!texto.StartsWith(PassPrefix + ".", StringComparison.Ordinal)) return false;
        // Skips the prefix and its dot, six characters, leaving "claims.signature".
        var resto = texto.AsSpan(PassPrefix.Length + 1);
        var ponto = resto.IndexOf('.');
        // ponto > 0 keeps the claims part non-empty, and the upper bound keeps the signature part
        // non-empty. A second dot falls into the signature part and fails the alphabet check, so
        // only three pieces pass. For example, "afyp1.abc.de" passes, while "afyp1..de" and
        // "afyp1.abc." do not.
        return ponto > 0 && ponto < resto.Length - 1
             && SoBase64Url(resto[..ponto])
             && SoBase64Url(resto[(ponto + 1)..]);
    }

    /// <summary>Tudo de <c>[A-Za-z0-9_-]</c> — o alfabeto URL-safe inteiro, sem remendo.</summary>
    internal static bool SoBase64Url(System.ReadOnlySpan<char> texto)
    {
        // An empty piece never counts as base64url.
        if (texto.IsEmpty) return false;
        foreach (var c in texto)
        {
            bool ok = (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z')
                   || (c >= '0' && c <= '9') || c == '-' || c == '_';
            if (!ok) return false;
        }
        return true;
    }
}

/// <summary>
/// Prova assinada de que o aparelho pode usar a função completa.
/// O payload carrega o passe como TEXTO inteiro.
/// </summary>
public sealed record LicensePass(string? Pass)
{
    public string Type => LicenseMessageType.Pass;

    /// <summary>
    /// A null Pass goes on the wire as a JSON null.
    /// </summary>
    public JsonObject ParaFio() => new() { ["pass"] = Pass };

    public Envelope ParaEnvelope(string? replyTo = null) =>
        new() { Type = Type, ReplyTo = replyTo, Payload = ParaFio() };

    /// <summary>Lê o que veio do par.</summary>
    public static LicensePass? Ler(JsonNode? payload)
    {
        if (payload is not JsonObject o) return null;
        // Shape is not checked here, so a null or malformed pass still yields a LicensePass and is
        // left for the verifier to judge.
        var pass = ClipboardPush.Texto(o["pass"]);
        return new LicensePass(pass);
    }

    /// <summary>
    /// Any other message type gives null.
    /// </summary>
    public static LicensePass? Ler(Envelope envelope) =>
        envelope.Type == LicenseMessageType.Pass ? Ler(envelope.Payload) : null;
}

/// <summary>
/// Bilhete de adoção de uma licença.
/// </summary>
public sealed record LicenseAdopt
{
    public LicenseAdopt(string ticket, long expiresAt)
    {
        // The constructor applies the same ticket rule as Ler, so no LicenseAdopt can hold a
        // ticket that is out of range or outside the alphabet.
        if (!BilheteValido(ticket)) throw new System.ArgumentException(
            $"o bilhete tem de ser base64url de {LicenseProtocol.MinTicketLength} a " +
            $"{LicenseProtocol.MaxTicketLength} caracteres", nameof(ticket));
        // A negative expiry throws here. Ler only passes non-negative integers through.
        ArgumentOutOfRangeException.ThrowIfNegative(expiresAt);
        Ticket = ticket;
        ExpiresAt = expiresAt;
    }

    public string Type => LicenseMessageType.Adopt;

    /// <summary>O bilhete, em base64url.</summary>
    public string Ticket { get; }

    /// <summary>Instante (Unix epoch, segundos) em que o bilhete se esgota.</summary>
    public long ExpiresAt { get; }

    public object ParaFio() => new { ticket = Ticket, expiresAt = ExpiresAt };

    public Envelope ParaEnvelope(string? replyTo = null) =>
        Envelope.Create(Type, ParaFio(), replyTo);

    /// <summary>Lê o que veio do par; <c>null</c> se o bilhete não tem a forma dele.</summary>
    public static LicenseAdopt? Ler(JsonNode? payload)
    {
        if (payload is not JsonObject o) return null;
        var ticket = ClipboardPush.Texto(o["ticket"]);
        // Checked before construction so that bad peer input returns null instead of throwing.
        if (ticket is null || !BilheteValido(ticket)) return null;
        if (DragProtocol.InteiroNaoNegativo(o["expiresAt"]) is not { } expiresAt) return null;
        return new LicenseAdopt(ticket, expiresAt);
    }

    public static LicenseAdopt? Ler(Envelope envelope) =>
        envelope.Type == LicenseMessageType.Adopt ? Ler(envelope.Payload) : null;

    private static bool BilheteValido(string? bilhete) =>
        bilhete is not null
        && bilhete.Length is >= LicenseProtocol.MinTicketLength and <= LicenseProtocol.MaxTicketLength
        && LicenseProtocol.SoBase64Url(bilhete.AsSpan());
}
