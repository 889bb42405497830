/*
 * Converts a device's DNS-SD announcement to and from the string dictionary of a TXT record.
 * Encode writes each field under a short key, with the fingerprint in base64url, the display name
 * capped at 32 UTF-8 bytes, and platform and role as lowercase words. Decode reverses this. Any
 * missing, empty or malformed field raises a TxtRecordException naming that key, and so does a
 * record whose id is not the one DeviceId derives from its fingerprint.
 */
using System.Text;

namespace Obvevo.Core.Protocol;

using System.Buffers.Text;

/// <summary>Registo DNS-SD que cada participante anuncia em <c>_obvevo._tcp</c></summary>
public sealed record DiscoveryRecord(
    int ProtocolVersion,
    string DeviceId,
    byte[] Fingerprint,
    string DisplayName,
    DevicePlatform Platform,
    ServiceRole Role);

/// <summary>Campo do TXT invalido ou ausente; <see cref="Field" /> diz qual, para o log</summary>
public sealed class TxtRecordException(string message, string field) : Exception(message)
{
    /// <summary>
    /// Holds the TXT key that failed, such as "fp" or "role".
    /// </summary>
    public string Field { get; } = field;
}

/// <summary>Codificao do TXT record</summary>
public static class DiscoveryTxt
{
    public const string ServiceType = "_obvevo._tcp";
    public const int MaxDisplayNameBytes = 32;

    /// <summary>
    /// Encode and Decode use string literals equal to these keys, so a changed constant would not
    /// change the wire format.
    /// </summary>
    public const string KeyVersion = "v";
    public const string KeyDeviceId = "id";
    public const string KeyFingerprint = "fp";
    public const string KeyDisplayName = "n";
    public const string KeyPlatform = "pf";
    public const string KeyRole = "role";

    /// <summary>Valor fora da lista vai como <c>unknown</c></summary>
    public static string ToWire(this DevicePlatform p) => p switch
    {
        DevicePlatform.MacOs => "macos",
        DevicePlatform.Windows => "windows",
        DevicePlatform.Ios => "ios",
        DevicePlatform.Android => "android",
        _ => "unknown"
    };

    /// <summary>Valor desconhecido degrada para Unknown: plataforma e so cosmetica</summary>
    public static DevicePlatform PlatformFromWire(string valor) => valor switch
    {
        "macos" => DevicePlatform.MacOs,
        "windows" => DevicePlatform.Windows,
        "ios" => DevicePlatform.Ios,
        "android" => DevicePlatform.Android,
        _ => DevicePlatform.Unknown
    };

    /// <summary>Role vai como <c>host</c> ou <c>peer</c>, nunca <c>client</c></summary>
    public static string ToWire(this ServiceRole r) => r switch
    {
        ServiceRole.Host => "host",
        _ => "peer"
    };

    /// <summary>Codifica para o dicionario do TXT record do DNS-SD</summary>
    public static Dictionary<string, string> Encode(DiscoveryRecord record) => new()
    {
        ["v"] = record.ProtocolVersion.ToString(),
        ["id"] = record.DeviceId,
        ["fp"] = Base64Url.EncodeToString(record.Fingerprint),
        ["n"] = TruncateDisplayName(record.DisplayName),
        ["pf"] = record.Platform.ToWire(),
        ["role"] = record.Role.ToWire()
    };

    /// <summary>Valida deviceId contra fingerprint</summary>
    public static DiscoveryRecord Decode(IReadOnlyDictionary<string, string> txt)
    {
        // An empty value counts as missing, so every field read through Read is required.
        string Read(string chave)
        {
            if (!txt.TryGetValue(chave, out var valor) || string.IsNullOrEmpty(valor))
                throw new TxtRecordException($"campo obrigatório ausente: {chave}", chave);
            return valor;
        }

        // A non-numeric value or any value below 1, such as "0", is rejected.
        if (!int.TryParse(Read("v"), out var version) || version < 1)
            throw new TxtRecordException($"versão inválida: {txt["v"]}", "v");

        var deviceId = Read("id");

        byte[] fingerprint;
        try
        {
            // Base64url decoding errors are rethrown as TxtRecordException so callers only have to
            // catch one exception type.
            fingerprint = Base64Url.DecodeFromChars(Read("fp").AsSpan());
        }
        catch (FormatException)
        {
            throw new TxtRecordException("fingerprint não é base64url válido", "fp");
        }

        // o tamanho e validado aqui para sair como TxtRecordException
        if (fingerprint.Length != 32)
            throw new TxtRecordException($"fingerprint deve ter 32 bytes, recebeu {fingerprint.Length}", "fp");
        // FromFingerprint encodes the first 16 bytes as 26 uppercase base32 characters. The
        // comparison is exact, so an id sent in lowercase fails.
        if (DeviceId.FromFingerprint(fingerprint) != deviceId)
            throw new TxtRecordException("deviceId não corresponde ao fingerprint", "id");

        // Any unrecognized platform becomes Unknown, but the key itself must still be present and
        // non-empty.
        var platform = PlatformFromWire(Read("pf"));
        // Unlike platform, an unknown role throws, and "client" is rejected too.
        ServiceRole role = Read("role") switch
        {
            "host" => ServiceRole.Host,
            "peer" => ServiceRole.Peer,
            _ => throw new TxtRecordException($"papel desconhecido: {Read("role")}", "role")
        };

        // The display name is used as received, with no length check on this path.
        return new DiscoveryRecord(version, deviceId, fingerprint, Read("n"), platform, role);
    }

    /// <summary>Trunca em <see cref="MaxDisplayNameBytes" /> bytes UTF-8 sem cortar no meio de
    /// grafema</summary>
    public static string TruncateDisplayName(string nome)
    {
        if (Encoding.UTF8.GetByteCount(nome) <= MaxDisplayNameBytes) return nome;
        var build = new StringBuilder();
        int bytes = 0;
        // The name is walked by text element so a combining sequence or emoji is kept whole. For
        // example, 30 ASCII bytes followed by a 4-byte emoji gives 30 + 4 > 32, so the emoji is
        // dropped and 30 bytes are returned.
        var letras = System.Globalization.StringInfo.GetTextElementEnumerator(nome);
        while (letras.MoveNext())
        {
            var letra = (string)letras.Current;
            int tamanho = Encoding.UTF8.GetByteCount(letra);
            // The loop stops at the first element that does not fit and does not look for smaller
            // ones after it.
            if (bytes + tamanho > MaxDisplayNameBytes) break;
            build.Append(letra);
            bytes += tamanho;
        }
        return build.ToString();
    }
}
