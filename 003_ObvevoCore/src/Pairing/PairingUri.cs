using System.Buffers.Text;
using System.Security.Cryptography;

namespace Obvevo.Core.Pairing;

/// Erro de validação ao decodificar um convite (URI ou JSON). Carrega o nome do parâmetro
/// para a UI exibir uma mensagem localizada.
public sealed class PairingUriException : Exception
{
    /// <summary>
    /// Field holds the short query key (for example "fp" or "psk"), not a readable label.
    /// </summary>
    public PairingUriException(string message, string field)
        : base(message) =>
        this.Field = field;

    /// Nome do parâmetro: `v=protocolo, id=deviceId, fp=fingerprint, psk=token, n=nome, a=addr, p=porta`.
    public string Field { get; }
}

/// URI pareável (PROTOCOL §2.2):
/// `obvevo://pair?v=1&id=...&fp=<b64url>&psk=<b64url>&n=...&a=...&p=...`
public static class PairingUri
{
    /// Tamanho do token pre-shared (32 bytes = SHA-256 output).
    public const int TokenBytes = 32;

    public const string UriScheme = "obvevo:";

    public const string UriAction = "pair";

    private const string ParamVersion = "v";

    private const string ParamDeviceId = "id";

    private const string ParamFingerprint = "fp";

    private const string ParamToken = "psk";

    private const string ParamDisplayName = "n";

    private const string ParamAddress = "a";

    private const string ParamPort = "p";

    /// Gera um convite novo com token criptograficamente seguro.
    public static PairingInvitation Create(
        string deviceId,
        byte[] fingerprint,
        string displayName,
        string? address = null,
        int? port = null,
        DateTimeOffset? agora = null)
    {
        // The protocol version is fixed at 1, and every call draws a new token, so two invitations
        // never share a pre-shared key by construction.
        return new PairingInvitation(
            ProtocolVersion: 1,
            DeviceId: deviceId,
            Fingerprint: fingerprint,
            Token: RandomNumberGenerator.GetBytes(PairingUri.TokenBytes),
            DisplayName: displayName,
            Address: address,
            Port: port,
            CreatedAt: agora ?? DateTimeOffset.UtcNow);
    }

    /// Serializa o convite para o formato `obvevo://pair?...` (Base64URL sem padding).
    public static string BuildUri(PairingInvitation convite)
    {
        // The fingerprint is compared with TokenBytes, which is 32, the same size as a SHA-256
        // output.
        if (convite.Fingerprint.Length != TokenBytes)
        {
            throw new PairingUriException(
                $"fingerprint deve ter 32 bytes, recebeu {convite.Fingerprint.Length}",
                PairingUri.ParamFingerprint);
        }

        if (convite.Token.Length != TokenBytes)
        {
            throw new PairingUriException(
                $"token deve ter {TokenBytes} bytes, recebeu {convite.Token.Length}",
                PairingUri.ParamToken);
        }

        // Only the device id's length is compared with Protocol.DeviceId.Length; its characters
        // are not checked here.
        if (convite.DeviceId.Length != Protocol.DeviceId.Length)
        {
            throw new PairingUriException("deviceId inválido: " + convite.DeviceId, PairingUri.ParamDeviceId);
        }

        // Fingerprint and token are Base64URL, so 32 bytes become 43 characters with no padding.
        // The display name is percent-escaped so a space or '&' cannot split a pair.
        var pares = new List<string>
        {
            $"{PairingUri.ParamVersion}={convite.ProtocolVersion}",
            $"{PairingUri.ParamDeviceId}={convite.DeviceId}",
            $"{PairingUri.ParamFingerprint}=" + Base64Url.EncodeToString(convite.Fingerprint),
            $"{PairingUri.ParamToken}=" + Base64Url.EncodeToString(convite.Token),
            $"{PairingUri.ParamDisplayName}=" + Uri.EscapeDataString(convite.DisplayName),
        };

        // A null or empty address leaves out the "a" pair entirely.
        if (!string.IsNullOrEmpty(convite.Address))
        {
            pares.Add($"{PairingUri.ParamAddress}=" + Uri.EscapeDataString(convite.Address));
        }

        // The "p" pair is written only when a port is given; 8443 becomes "p=8443".
        if (convite.Port is { } porta)
        {
            pares.Add($"{PairingUri.ParamPort}={porta}");
        }

        return $"{PairingUri.UriScheme}//{PairingUri.UriAction}?{string.Join("&", pares)}";
    }
}
