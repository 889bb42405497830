using System.Buffers.Text;
using System.Security.Cryptography;

namespace Obvevo.Core.Pairing;

/// <summary>Erro do formato do convite — algo que o USUÁRIO pode corrigir (QR velho, carimbo apagado).</summary>
public sealed class PairingUriException(string message, string field) : Exception(message)
{
    /// <summary>
    /// Names the URI parameter that failed, e.g. "fp" or "psk".
    /// </summary>
    public string Field { get; } = field;
}

/// <summary>
/// Codificação da URI do convite que vira o QR de pareamento.
/// </summary>
public static class PairingUri
{
    public const string UriScheme = "obvevo:";
    public const string UriAction = "pair";
    /// <summary>O token: 32 bytes aleatórios — mesma largura do fingerprint.</summary>
    public const int TokenBytes = 32;

    // Nomes CONGELADOS — as chaves da URI do QR.
    private const string ParamVersion = "v";
    /// <summary>
    /// These keys go into printed QR codes; renaming any of them breaks existing invitations.
    /// </summary>
    private const string ParamDeviceId = "id";
    private const string ParamFingerprint = "fp";
    private const string ParamToken = "psk";
    private const string ParamDisplayName = "n";
    private const string ParamAddress = "a";
    private const string ParamPort = "p";

    /// <summary>Monta um convite novo, pronto para o QR.</summary>
    public static PairingInvitation Create(
        string deviceId,
        byte[] fingerprint,
        string? displayName,
        string? address = null,
        int? port = null,
        DateTimeOffset? agora = null) =>
        new(
            1,
            deviceId,
            fingerprint,
            RandomNumberGenerator.GetBytes(TokenBytes),
            displayName,
            address,
            port,
            agora ?? DateTimeOffset.UtcNow);

    /// <summary>Codifica o convite como URI com scheme próprio — <c>obvevo:</c>.</summary>
    public static string BuildUri(PairingInvitation convite)
    {
        // The fingerprint is checked against TokenBytes, since both are 32 bytes wide.
        if (convite.Fingerprint.Length != TokenBytes)
            throw new PairingUriException($"fingerprint deve ter 32 bytes, recebeu {convite.Fingerprint.Length}", ParamFingerprint);
        if (convite.Token.Length != TokenBytes)
            throw new PairingUriException($"token deve ter {TokenBytes} bytes, recebeu {convite.Token.Length}", ParamToken);
        // Only the length of 26 is checked; the characters themselves are not validated.
        if (convite.DeviceId.Length != 26)
            throw new PairingUriException("deviceId inválido: " + convite.DeviceId, ParamDeviceId);

        var partes = new List<string>
        {
            $"{ParamVersion}={convite.ProtocolVersion}",
            $"{ParamDeviceId}={convite.DeviceId}",
            $"{ParamFingerprint}={Base64Url.EncodeToString(convite.Fingerprint)}",
            $"{ParamToken}={Base64Url.EncodeToString(convite.Token)}",
            $"{ParamDisplayName}={Uri.EscapeDataString(convite.DisplayName ?? string.Empty)}",
        };
        if (!string.IsNullOrEmpty(convite.Address))
            partes.Add($"{ParamAddress}={Uri.EscapeDataString(convite.Address)}");
        if (convite.Port is { } porta)
            partes.Add($"{ParamPort}={porta}");

        return $"{UriScheme}//{UriAction}?{string.Join("&", partes)}";
    }
}
