namespace Obvevo.Core.Licensing;

/// <summary>
/// Campos de um passe que passou pela conferência: chave conhecida e
/// assinatura válida.
/// </summary>
/// <param name="Kind">O tipo: <c>"trial"</c> ou <c>"licensed"</c>.</param>
public sealed record LicensePassClaims(
    int V,
    string KeyId,
    string ActivationId,
    string DeviceId,
    string Platform,
    string Kind,
    long IssuedAt,
    long ValidUntil);

/// <summary>Veredito de <see cref="LicensePassVerifier"/> sobre um passe bruto.</summary>
/// <param name="Failure">Por que não passou; <c>Malformed</c> quando <c>Ok</c>.</param>
/// <param name="Claims">O que se conferiu; <c>null</c> fora do sucesso.</param>
public sealed record LicensePassCheck(
    bool Ok,
    LicensePassClaims? Claims,
    LicensePassFailure Failure)
{
    /// <summary>
    /// Failure has no "none" value, so Malformed fills it on success. Read Ok before Failure.
    /// </summary>
    public static LicensePassCheck Bom(LicensePassClaims claims) =>
        new(Ok: true, claims, LicensePassFailure.Malformed);

    public static LicensePassCheck Ruim(LicensePassFailure motivo) =>
        new(Ok: false, null, motivo);

    /// <summary>O motivo em texto estável — NUNCA o passe cru.</summary>
    public string Motivo => Failure switch
    {
        LicensePassFailure.UnknownKey => "unknown_key",
        LicensePassFailure.BadSignature => "bad_signature",
        LicensePassFailure.WrongDevice => "wrong_device",
        LicensePassFailure.Expired => "expired",
        _ => "malformed",
    };
}

/// <summary>Por que um passe não passou.</summary>
public enum LicensePassFailure
{
    /// <summary>
    /// Malformed is 0, so a default LicensePassFailure reads as malformed. Motivo maps any value
    /// not listed here to "malformed" as well.
    /// </summary>
    Malformed = 0,
    UnknownKey = 1,
    BadSignature = 2,
    WrongDevice = 3,
    Expired = 4,
}
