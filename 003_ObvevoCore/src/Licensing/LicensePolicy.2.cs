namespace Obvevo.Core.Licensing;

/// <summary>
/// Marcos de licença: produto, página de compra, duração da avaliação e
/// espaçamento das reconferências.
/// </summary>
public static class LicensePolicy
{
    /// <summary>
    /// This is the default product passed to certificate verification; changing it makes
    /// certificates issued for the current value stop verifying.
    /// </summary>
    public const string Product = "obvevo-windows";
    public const string PurchaseUrl = "https://loja.example/#comprar";

    /// <summary>Duração da avaliação a partir do início marcado.</summary>
    public static readonly TimeSpan TrialDuration = TimeSpan.FromDays(3);

    /// <summary>
    /// Intervalo mínimo entre tentativas de reconferir a licença depois da
    /// data marcada no certificado.
    /// </summary>
    public static readonly TimeSpan RecheckRetryInterval = TimeSpan.FromDays(1);
}
