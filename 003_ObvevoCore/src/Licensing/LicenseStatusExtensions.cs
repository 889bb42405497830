namespace Obvevo.Core.Licensing;

/// <summary>
/// Por que a licença caiu, numa palavra — a que o recibo do cliente mostra.
/// </summary>
public static class LicenseStatusExtensions
{
    /// <summary>Preenche o recibo da licença com o motivo, quando há um a traduzir.</summary>
    public static RevocationReason? RevocationReason(this LicenseStatus status) => status switch
    {
        LicenseStatus.Active => null,
        LicenseStatus.Refunded => Licensing.RevocationReason.Refunded,
        LicenseStatus.Disputed => Licensing.RevocationReason.Disputed,
        LicenseStatus.Deactivated or LicenseStatus.Replaced => Licensing.RevocationReason.Deactivated,
        _ => Licensing.RevocationReason.Unknown,
    };
}
