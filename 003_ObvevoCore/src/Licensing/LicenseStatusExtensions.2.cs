namespace Obvevo.Core.Licensing;

/// <summary>Conversões usadas por quem lê o estado da licença.</summary>
public static class LicenseStatusExtensions
{
    /// <summary>Por que a licença foi revogada — ou <c>null</c> quando não foi.</summary>
    public static RevocationReason? RevocationReason(this LicenseStatus status) => status switch
    {
        LicenseStatus.Active => null,
        LicenseStatus.Refunded => Licensing.RevocationReason.Refunded,
        LicenseStatus.Disputed => Licensing.RevocationReason.Disputed,
        _ => Licensing.RevocationReason.Unknown,
    };
}
