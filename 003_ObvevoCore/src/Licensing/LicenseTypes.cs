/*
 * Licensing vocabulary: failure reasons for certificates and activation, licence status,
 * revocation reasons, and an async provider contract to activate, recheck and deactivate.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Obvevo.Core.Licensing;

public enum CertificateFailure
{
    Malformed,
    UnknownKey,
    BadSignature,
    WrongProduct,
    WrongInstall,
}

public interface ILicenseProvider
{
    Task<string> AtivarAsync(ActivationRequest pedido, CancellationToken ct = default);

    /// <summary>
    /// Recheck and deactivate both take the licence id, install key and a signed challenge; only
    /// the recheck also accepts an optional machine id, which is null by default.
    /// </summary>
    Task<LicenseStatus> ReconferirAsync(
        string licenseId,
        string installKey,
        SignedChallenge desafio,
        string? machineId = null,
        CancellationToken ct = default);

    Task DesativarAsync(string licenseId, string installKey, SignedChallenge desafio, CancellationToken ct = default);
}

public enum LicenseFailure
{
    Unreachable,
    UnknownSerial,
    LimitReached,
    ReplacementLimit,
    ReplaceTargetInvalid,
    EmailMismatch,
    NotEntitled,
    Unexpected,
}

public enum LicenseStatus
{
    Active,
    Refunded,
    Disputed,
    Revoked,
    Deactivated,
    Replaced,
}

public enum RevocationReason
{
    Refunded,
    Disputed,
    Deactivated,
    Unknown,
}
