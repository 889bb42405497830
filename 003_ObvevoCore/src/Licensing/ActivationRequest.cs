namespace Obvevo.Core.Licensing;

/// <summary>O que pedimos ao servidor: provar a posse da chave e da licença,
/// e — se o seat estiver lotado — dizer o que saiu para o novo terminal entrar.</summary>
public sealed record ActivationRequest(string Serial, string InstallKey, string DeviceName)
{
    /// <summary>
    /// Optional extras filled by LicenseService; both may be null in a request.
    /// </summary>
    public string? MachineId { get; init; }
    public SeatReplacement? Replacement { get; init; }
}
