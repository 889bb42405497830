using System.Text.Json;

namespace Obvevo.Core.Identity;

/// <summary>
/// Quem eu vou aceitar: um JSON no MESMO diretório de dados do
/// `LocalDeviceIdentity`, atualizado por escrita atômica (temporário +
/// substituição, mesmo critério das credenciais) — uma queda no meio grava o
/// arquivo inteiro ou nada.
/// </summary>
/// <remarks>
/// Migrar de versão do arquivo: ao acrescentar campos o leitor assume
/// defaults para os ausentes — `System.Text.Json` ignora campos a mais e, sem
/// valor, fica `null` para tipos anuláveis. Um JSON ilegível faz começar a
/// confiança vazia (erro publicado, nada quebra) — escolha pragmática: melhor
/// parear de novo do que travar o app por arquivo corrompido.
/// </remarks>
public sealed class TrustStore
{
    /// <summary>
    /// One shared options instance serves both read and write; indentation keeps the file readable
    /// by hand and does not affect parsing.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Opcoes = new() { WriteIndented = true };

    private readonly string _arquivo;
    /// <summary>
    /// Keyed by lowercase hex fingerprint, so at most one entry per fingerprint; DeviceId is not
    /// unique by construction and lookups by it take the first match.
    /// </summary>
    private readonly Dictionary<string, TrustedPeer> _pares = new();
    private readonly System.Threading.Lock _trava = new();

    public TrustStore(string arquivo)
    {
        _arquivo = arquivo;
        Carregar();
    }

    /// <summary>Caminho padrão de produção (mesmo diretório de dados das credenciais).</summary>
    public static string DefaultPath => Path.Combine(PastaDeDados.Roaming, "Obvevo", "trusted.json");

    public IReadOnlyCollection<TrustedPeer> All
    {
        // Returns a snapshot array so callers can enumerate while other threads add or remove
        // peers.
        get { using (_trava.EnterScope()) { return _pares.Values.ToArray(); } }
    }

    /// <summary>Acha um peer pela fingerprint (hex minúsculo).</summary>
    public TrustedPeer? Find(ReadOnlySpan<byte> fingerprint)
    {
        var chave = Convert.ToHexStringLower(fingerprint);
        using (_trava.EnterScope()) { return _pares.GetValueOrDefault(chave); }
    }

    public TrustedPeer? FindByDeviceId(string deviceId)
    {
        using (_trava.EnterScope()) { return _pares.Values.FirstOrDefault(p => p.DeviceId == deviceId); }
    }

    public void Add(TrustedPeer par)
    {
        // Adding an existing fingerprint replaces the whole record, including any USB serials and
        // screen preference it had.
        using (_trava.EnterScope()) { _pares[par.FingerprintHex] = par; Gravar(); }
    }

    public bool Remove(string fingerprintHex)
    {
        using (_trava.EnterScope())
        {
            if (!_pares.Remove(fingerprintHex))
                return false;
            Gravar();
            return true;
        }
    }

    /// <summary>
    /// Vincula um serial USB a um peer: o peer com o `deviceId` passa a ter
    /// o serial; o mesmo serial antes atribuído a outro peer é MOVIDO
    /// (um cabo = um celular). Idempotente.
    /// </summary>
    /// <exception cref="UnknownPeerException">sem nenhum peer com esse id</exception>
    public void BindUsbSerial(string serial, string deviceId)
    {
        using (_trava.EnterScope())
        {
            TrustedPeer alvo = _pares.Values.FirstOrDefault(p => p.DeviceId == deviceId)
                ?? throw new UnknownPeerException(deviceId);
            bool mudou = false;
            // Iterates over a copy because the loop replaces dictionary entries, which would
            // invalidate a live enumerator.
            foreach (TrustedPeer par in _pares.Values.ToArray())
            {
                if (par.FingerprintHex != alvo.FingerprintHex && par.UsbSerials?.Contains(serial) == true)
                {
                    var restantes = par.UsbSerials.Where(s => s != serial).ToArray();
                    // An emptied serial list becomes null rather than an empty array, so "no
                    // serials" has a single representation that ForgetUsbSerials can test for.
                    _pares[par.FingerprintHex] = par with { UsbSerials = restantes.Length == 0 ? null : restantes };
                    mudou = true;
                }
            }
            // Re-binding a serial the target already holds changes nothing and skips the write,
            // which keeps the call idempotent.
            if (alvo.UsbSerials?.Contains(serial) != true)
            {
                _pares[alvo.FingerprintHex] = alvo with
                {
                    UsbSerials = [.. alvo.UsbSerials ?? Array.Empty<string>(), serial],
                };
                mudou = true;
            }
            if (mudou)
                Gravar();
        }
    }

    /// <summary>Liga/desliga a janela USB automática de tela do peer.</summary>
    /// <exception cref="UnknownPeerException">sem nenhum peer com esse id</exception>
    public void SetScreenUsbAuto(bool ligado, string deviceId)
    {
        using (_trava.EnterScope())
        {
            TrustedPeer par = _pares.Values.FirstOrDefault(p => p.DeviceId == deviceId)
                ?? throw new UnknownPeerException(deviceId);
            if (par.ScreenUsbAuto == ligado) return;
            _pares[par.FingerprintHex] = par with { ScreenUsbAuto = ligado };
            Gravar();
        }
    }

    /// <summary>Some os serials USB do peer e a preferência de tela USB automática.</summary>
    /// <exception cref="UnknownPeerException">sem nenhum peer com esse id</exception>
    public void ForgetUsbSerials(string deviceId)
    {
        using (_trava.EnterScope())
        {
            TrustedPeer par = _pares.Values.FirstOrDefault(p => p.DeviceId == deviceId)
                ?? throw new UnknownPeerException(deviceId);
            // Nothing to clear means no write, so repeated calls do not touch the file.
            if (par.UsbSerials is null && par.ScreenUsbAuto is null) return;
            _pares[par.FingerprintHex] = par with { UsbSerials = null, ScreenUsbAuto = null };
            Gravar();
        }
    }

    private void Carregar()
    {
        if (!File.Exists(_arquivo)) return;
        try
        {
            var lidos = JsonSerializer.Deserialize<List<TrustedPeer>>(File.ReadAllText(_arquivo), Opcoes);
            // A file holding the JSON literal null deserializes to null and is treated as an empty
            // list; duplicate fingerprints keep the last one read.
            foreach (var par in lidos ?? [])
                _pares[par.FingerprintHex] = par;
        }
        catch (Exception e) when (e is JsonException or IOException)
        {
            // comeca vazio, arquivo corrompido nao impede o app
            Console.Error.WriteLine($"[trust] arquivo ilegível, começando vazio: {e.Message}");
        }
    }

    private void Gravar()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_arquivo)!);
        var tmp = _arquivo + ".tmp";
        // Writing to a sibling temporary file and then moving it over the target means a crash
        // leaves either the old file or the new one, never a partial write.
        File.WriteAllText(tmp, JsonSerializer.Serialize(_pares.Values, Opcoes));
        File.Move(tmp, _arquivo, overwrite: true);
    }
}
