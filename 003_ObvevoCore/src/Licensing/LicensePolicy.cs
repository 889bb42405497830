namespace Obvevo.Core.Licensing;

public static class LicensePolicy
{
    /// <summary>
    /// The default produto that Entitlement.Decidir checks the certificate against.
    /// </summary>
    public const string Product = "obvevo-windows";
    public const string PurchaseUrl = "https://produto.example/#comprar";
    // Duração do trial, contada a partir de TrialStartedAt.
    public static readonly TimeSpan TrialDuration = TimeSpan.FromDays(3);
    // Intervalo mínimo entre tentativas de rechecagem.
    public static readonly TimeSpan RecheckRetryInterval = TimeSpan.FromDays(1);
}
