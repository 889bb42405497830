using System;
using System.Buffers.Text;
using System.Collections.Generic;
using System.Text;

namespace Obvevo.Core.Protocol;

/// <summary>Papel anunciado no TXT `role`.</summary>
public enum ServiceRole { Host = 0, Peer }

/// <summary>Metadados completos do TXT DNS-SD de um serviço `_obvevo._tcp`.</summary>
public sealed record DiscoveryRecord(
    int ProtocolVersion,
    string DeviceId,
    byte[] Fingerprint,
    string DisplayName,
    DevicePlatform Platform,
    ServiceRole Role);

/// <summary>Erro de parsing/validação do TXT DNS-SD.</summary>
public sealed class TxtRecordException(string message, string field) : Exception(message)
{
    /// <summary>
    /// Name of the TXT key that failed, so callers can report which field was rejected.
    /// </summary>
    public string Field { get; } = field;
}

/// <summary>
/// Schema TXT do discovery DNS-SD: codificação, decodificação, validade e truncagem.
/// </summary>
public static class DiscoveryTxt
{
    public const string ServiceType = "_obvevo._tcp";
    public const int MaxDisplayNameBytes = 32;

    public const string KeyVersion = "v";
    public const string KeyDeviceId = "id";
    public const string KeyFingerprint = "fp";
    public const string KeyDisplayName = "n";
    public const string KeyPlatform = "pf";
    public const string KeyRole = "role";

    /// <summary>
    /// Unlisted platforms are sent as "unknown", which Decode maps back to Unknown.
    /// </summary>
    public static string ToWire(this DevicePlatform p) => p switch
    {
        DevicePlatform.MacOs => "macos",
        DevicePlatform.Windows => "windows",
        DevicePlatform.Ios => "ios",
        DevicePlatform.Android => "android",
        _ => "unknown",
    };

    /// <summary>
    /// Anything other than Host is sent as "peer", matching the two roles Decode accepts.
    /// </summary>
    public static string ToWire(this ServiceRole r) => r switch
    {
        ServiceRole.Host => "host",
        _ => "peer",
    };

    /// <summary>Monta o dicionário TXT a partir do record (o `display_name` é truncado em 32 bytes).</summary>
    public static Dictionary<string, string> Encode(DiscoveryRecord record) => new()
    {
        [KeyVersion] = record.ProtocolVersion.ToString(),
        [KeyDeviceId] = record.DeviceId,
        [KeyFingerprint] = Base64Url.EncodeToString(record.Fingerprint),
        [KeyDisplayName] = TruncateDisplayName(record.DisplayName),
        [KeyPlatform] = record.Platform.ToWire(),
        [KeyRole] = record.Role.ToWire(),
    };

    /// <summary>
    /// Decodifica e valida um TXT, lançando TxtRecordException com o campo problemático:
    ///  - campos obrigatórios ausentes (falta de qualquer um invalida o serviço);
    ///  - fingerprint que não é base64url de 32 bytes ou que não corresponde ao id;
    ///  - role desconhecido (platform desconhecida vira Unknown).
    /// </summary>
    public static DiscoveryRecord Decode(IReadOnlyDictionary<string, string> txt)
    {
        // An empty value counts as missing, so every key read through here must be present and
        // non-empty.
        string Read(string chave)
        {
            if (!txt.TryGetValue(chave, out var valor) || string.IsNullOrEmpty(valor))
                throw new TxtRecordException($"campo obrigatório ausente: {chave}", chave);
            return valor;
        }

        int version;
        // Versions below 1 are rejected. The message indexes txt directly, which is reached only
        // after Read has proved the key exists.
        if (!int.TryParse(Read(KeyVersion), out version) || version < 1)
            throw new TxtRecordException($"versão inválida: {txt[KeyVersion]}", KeyVersion);

        var id = Read(KeyDeviceId);

        byte[] fingerprint;
        try { fingerprint = Base64Url.DecodeFromChars(Read(KeyFingerprint).AsSpan()); }
        catch (FormatException) { throw new TxtRecordException("fingerprint não é base64url válido", KeyFingerprint); }
        if (fingerprint.Length != 32)
            throw new TxtRecordException($"fingerprint deve ter 32 bytes, recebeu {fingerprint.Length}", KeyFingerprint);
        // The id must be re-derivable from the advertised fingerprint, so a record cannot pair one
        // device's id with another's key.
        if (DeviceId.FromFingerprint(fingerprint) != id)
            throw new TxtRecordException("deviceId não corresponde ao fingerprint", KeyDeviceId);

        var platformWire = Read(KeyPlatform);
        // Unknown platforms are tolerated so newer peers still decode; an unknown role is not,
        // because it would change how the service is treated.
        DevicePlatform platform = platformWire switch
        {
            "macos" => DevicePlatform.MacOs,
            "windows" => DevicePlatform.Windows,
            "ios" => DevicePlatform.Ios,
            "android" => DevicePlatform.Android,
            _ => DevicePlatform.Unknown,
        };

        var roleWire = Read(KeyRole);
        ServiceRole role = roleWire switch
        {
            "host" => ServiceRole.Host,
            "peer" => ServiceRole.Peer,
            _ => throw new TxtRecordException($"papel desconhecido: {roleWire}", KeyRole),
        };

        // The display name is read last but is still required, and it is not truncated here, so an
        // over-long name from the wire passes through unchanged.
        return new DiscoveryRecord(version, id, fingerprint, Read(KeyDisplayName), platform, role);
    }

    /// <summary>Trunca em 32 bytes UTF-8 sem cortar grapheme cluster.</summary>
    public static string TruncateDisplayName(string nome)
    {
        // Cuts at text-element boundaries rather than runes, so combining marks and emoji
        // sequences are never split; one element longer than 32 bytes yields an empty name.
        if (Encoding.UTF8.GetByteCount(nome) <= MaxDisplayNameBytes) return nome;
        var sb = new StringBuilder();
        var bytes = 0;
        var enumerator = System.Globalization.StringInfo.GetTextElementEnumerator(nome);
        while (enumerator.MoveNext())
        {
            var element = (string)enumerator.Current;
            var len = Encoding.UTF8.GetByteCount(element);
            if (bytes + len > MaxDisplayNameBytes) break;
            sb.Append(element);
            bytes += len;
        }
        return sb.ToString();
    }
}
