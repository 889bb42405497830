using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obvevo.Core.Identity;

/// <summary>Peer confiável, um por linha do trust store.</summary>
public sealed record TrustedPeer(
    [property: JsonPropertyName("deviceId")] string DeviceId,
    [property: JsonPropertyName("fingerprintHex")] string FingerprintHex,
    [property: JsonPropertyName("displayName")] string DisplayName,
    [property: JsonPropertyName("platform")] string Platform,
    [property: JsonPropertyName("pairedAt")] DateTimeOffset PairedAt,
    // Seriais adb ligados a este peer. Ausente = nenhum serial ligado.
    [property: JsonPropertyName("usbSerials"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        IReadOnlyList<string>? UsbSerials = null,
    // Espelho via USB deste peer. Null = nunca decidido. Bool = decisão dada na pergunta.
    [property: JsonPropertyName("screenUsbAuto"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        bool? ScreenUsbAuto = null);

/// <summary>Lançada quando o deviceId pedido não está no trust store.</summary>
public sealed class UnknownPeerException(string deviceId) : Exception($"Peer {deviceId} não é nosso.")
{
    public string DeviceId { get; } = deviceId;
}

/// <summary>
/// Quem já foi pareado aqui, indexado por fingerprint.
/// </summary>
public sealed class TrustStore
{
    private static readonly JsonSerializerOptions Opcoes = new() { WriteIndented = true };

    private readonly string _arquivo;
    private readonly Dictionary<string, TrustedPeer> _pares = [];
    private readonly Lock _trava = new();

    public TrustStore(string arquivo)
    {
        _arquivo = arquivo;
        Carregar();
    }

    public static string DefaultPath =>
        // %APPDATA%/Obvevo/trusted.json no Windows.
        Path.Combine(PastaDeDados.Roaming, "Obvevo", "trusted.json");

    public IReadOnlyCollection<TrustedPeer> All
    {
        // Copy under the lock so callers can enumerate without holding it while other threads
        // change the map.
        get { lock (_trava) return [.. _pares.Values]; }
    }

    public TrustedPeer? Find(ReadOnlySpan<byte> fingerprint)
    {
        // Keys are lowercase hex, so FingerprintHex must be stored lowercase or this lookup misses
        // it.
        string chave = Convert.ToHexStringLower(fingerprint);
        lock (_trava) return _pares.GetValueOrDefault(chave);
    }

    public TrustedPeer? FindByDeviceId(string deviceId)
    {
        // DeviceId is not the key, so only the first peer with that id is returned.
        lock (_trava) return _pares.Values.FirstOrDefault(p => p.DeviceId == deviceId);
    }

    public void Add(TrustedPeer par)
    {
        lock (_trava)
        {
            // Same fingerprint replaces the existing entry, so re-pairing overwrites it instead of
            // duplicating it.
            _pares[par.FingerprintHex] = par;
            Gravar();
        }
    }

    /// <returns>true se o fingerprint estava lá e saiu; false se nem estava.</returns>
    public bool Remove(string fingerprintHex)
    {
        lock (_trava)
        {
            if (!_pares.Remove(fingerprintHex)) return false;
            Gravar();
            return true;
        }
    }

    /// <summary>Null se o fingerprint não está lá ou o nome já é esse. Se a gravação
    /// falhar, o nome antigo volta para a memória.</summary>
    public TrustedPeer? Renomear(ReadOnlySpan<byte> fingerprint, string nome)
    {
        string chave = Convert.ToHexStringLower(fingerprint);
        lock (_trava)
        {
            if (!_pares.TryGetValue(chave, out TrustedPeer? par) || par.DisplayName == nome)
                return null;

            TrustedPeer renomeado = par with { DisplayName = nome };
            _pares[chave] = renomeado;
            try
            {
                Gravar();
            }
            catch
            {
                // Put the old record back so memory keeps matching what is on disk when the write
                // throws.
                _pares[chave] = par;
                throw;
            }
            return renomeado;
        }
    }

    /// <summary>
    /// Liga o serial ao peer. Um serial é de um aparelho só, então ele sai de qualquer
    /// outro peer que o tinha. Peer desconhecido: <see cref="UnknownPeerException"/>.
    /// </summary>
    public void BindUsbSerial(string serial, string deviceId)
    {
        lock (_trava)
        {
            // Unknown deviceId throws before anything changes, so nothing is written.
            TrustedPeer alvo = _pares.Values.FirstOrDefault(p => p.DeviceId == deviceId)
                ?? throw new UnknownPeerException(deviceId);

            bool mudou = false;
            // Iterate a snapshot because the loop assigns entries of the same dictionary.
            foreach (TrustedPeer outro in _pares.Values.ToArray())
            {
                // The target keeps the serial; only the other peers lose it.
                if (outro.FingerprintHex == alvo.FingerprintHex) continue;
                if (outro.UsbSerials?.Contains(serial) != true) continue;
                string[] restantes = [.. outro.UsbSerials!.Where(s => s != serial)];
                // An emptied list becomes null so JSON omits the field, which is how "no serials"
                // is stored.
                _pares[outro.FingerprintHex] = outro with
                {
                    UsbSerials = restantes.Length == 0 ? null : restantes
                };
                mudou = true;
            }

            // Binding a serial the target already has adds no duplicate; with no removals either,
            // the file is not rewritten.
            if (alvo.UsbSerials?.Contains(serial) != true)
            {
                _pares[alvo.FingerprintHex] = alvo with
                {
                    UsbSerials = [.. alvo.UsbSerials ?? [], serial]
                };
                mudou = true;
            }

            if (mudou) Gravar();
        }
    }

    /// <summary>A decisão da pergunta. Repetir o que está lá não regrava o arquivo.</summary>
    public void SetScreenUsbAuto(bool ligado, string deviceId)
    {
        lock (_trava)
        {
            TrustedPeer alvo = _pares.Values.FirstOrDefault(p => p.DeviceId == deviceId)
                ?? throw new UnknownPeerException(deviceId);
            if (alvo.ScreenUsbAuto == ligado) return;
            _pares[alvo.FingerprintHex] = alvo with { ScreenUsbAuto = ligado };
            Gravar();
        }
    }

    /// <summary>Esquece os seriais ligados ao peer e a decisão de espelho via USB.</summary>
    public void ForgetUsbSerials(string deviceId)
    {
        lock (_trava)
        {
            TrustedPeer alvo = _pares.Values.FirstOrDefault(p => p.DeviceId == deviceId)
                ?? throw new UnknownPeerException(deviceId);
            // Nothing to forget means no write.
            if (alvo.UsbSerials is null && alvo.ScreenUsbAuto is null) return;
            _pares[alvo.FingerprintHex] = alvo with { UsbSerials = null, ScreenUsbAuto = null };
            Gravar();
        }
    }

    private void Carregar()
    {
        // A missing file means an empty store, as on first run.
        if (!File.Exists(_arquivo)) return;
        try
        {
            List<TrustedPeer>? lidos = JsonSerializer.Deserialize<List<TrustedPeer>>(
                File.ReadAllText(_arquivo), Opcoes);
            // If the file repeats a fingerprint, the last entry wins.
            foreach (TrustedPeer par in lidos ?? [])
                _pares[par.FingerprintHex] = par;
        }
        catch (Exception erro) when (erro is JsonException or IOException)
        {
            // Arquivo corrompido não pode trancar ninguém fora: começa vazio.
            Console.Error.WriteLine($"[trust] arquivo ilegível, começando vazio: {erro.Message}");
        }
    }

    private void Gravar()
    {
        // Creates the folder on first save; existing folders are left as they are.
        Directory.CreateDirectory(Path.GetDirectoryName(_arquivo)!);
        // Sai para um arquivo do lado e vira o do nome por troca: quem lê no meio
        // lê o antigo ou o novo, nunca os dois misturados.
        string tmp = _arquivo + ".tmp";
        // Callers hold _trava, so the map cannot change while it is serialized.
        File.WriteAllText(tmp, JsonSerializer.Serialize(_pares.Values, Opcoes));
        File.Move(tmp, _arquivo, overwrite: true);
    }
}
