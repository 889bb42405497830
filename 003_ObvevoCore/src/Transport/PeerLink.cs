using System.Collections.Concurrent;
using Obvevo.Core.Discovery;
using Obvevo.Core.Identity;

namespace Obvevo.Core.Transport;

/// <summary>Momento de uma ligação com um par conhecido.</summary>
public sealed record PeerLinkEvent(string DeviceId, string DisplayName, bool Connected);

/// <summary>
/// Mantém a ligação de controle com o Android de volta depois de rebootar.
/// </summary>
/// <remarks>
/// O endereço de cada par vem do mDNS, que anuncia a fingerprint na porta real.
/// Só os pares da lista de confiança viram ligação, e o computador disca
/// sozinho, pela fingerprint, até conseguir.
/// </remarks>
public sealed class PeerLink : IDisposable
{
    private readonly DeviceIdentity _identidade;
    private readonly TrustStore _confianca;
    private readonly ControlServer _servidor;
    private readonly CancellationTokenSource _parar = new();
    /// <summary>
    /// At most one dial loop per fingerprint; GetOrAdd keeps repeated announcements from starting a
    /// second one.
    /// </summary>
    private readonly ConcurrentDictionary<string, Task> _emPe = new();
    private readonly ConcurrentDictionary<string, (string Host, int Port)> _onde = new();

    private static readonly TimeSpan EsperaInicial = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan EsperaMaxima = TimeSpan.FromSeconds(30);

    public PeerLink(DeviceIdentity identidade, TrustStore confianca, ControlServer servidor)
    {
        _identidade = identidade;
        _confianca = confianca;
        _servidor = servidor;
    }

    /// <summary>Diagnóstico do ciclo: o que a rede viu, o que o escutador recebeu da ponta.</summary>
    public event Action<string>? Log;
    public event Action<PeerLinkEvent>? Changed;

    /// <summary>A rede anunciou um par; se ele é o que falta para o fio ligar, disca.</summary>
    public void Noticed(DiscoveredDevice aparelho)
    {
        // A rede anuncia todo mundo, inclusive este computador; só o Android
        // de outra identidade interessa aqui.
        if (aparelho.Record.Platform != Protocol.DevicePlatform.Android) return;
        var fingerprint = Convert.ToHexStringLower(aparelho.Record.Fingerprint);
        // Hex strings are compared here because byte arrays would compare by reference.
        if (fingerprint == Convert.ToHexStringLower(_identidade.Fingerprint)) return;

        // Sem endereço preferido não há onde ligar.
        var onde = aparelho.PreferredAddress;
        if (onde is null) return;

        var achado = (Host: onde.ToString(), aparelho.Port);
        var mudou = !_onde.TryGetValue(fingerprint, out var antes)
            || antes.Host != achado.Host || antes.Port != achado.Port;
        // Always overwritten, so a running loop picks up a new host or port on its next pass.
        _onde[fingerprint] = achado;
        if (mudou)
            Log?.Invoke($"host na rede: {aparelho.Record.DisplayName} em {achado.Host}:{achado.Port} " +
                        $"({(_confianca.Find(aparelho.Record.Fingerprint) is null ? "não pareado" : "pareado")})");

        Considerar(fingerprint);
    }

    /// <summary>Reavalia todos os hosts vistos caso tenha sido pareado por outro motivo.</summary>
    public void Reconsider()
    {
        Log?.Invoke($"reavaliando {_onde.Count} host(s) vistos na rede");
        foreach (var fingerprint in _onde.Keys) Considerar(fingerprint);
    }

    private void Considerar(string fingerprintHex)
    {
        // Só o conhecido: cavar par novo é cavar todo host que passa na rede.
        var conhecido = _confianca.Find(Convert.FromHexString(fingerprintHex));
        if (conhecido is null) return;

        // The value factory may run more than once under contention, which can start an extra
        // loop; only the stored task is kept.
        _emPe.GetOrAdd(fingerprintHex, _ =>
        {
            Log?.Invoke($"discando para {conhecido.DisplayName}");
            return Task.Run(() => ManterAsync(fingerprintHex, conhecido, _parar.Token));
        });
    }

    /// <summary>Esquece o par: tira da tábua o endereço visto e a ligação em pé.</summary>
    public void Forget(string fingerprintHex)
    {
        _onde.TryRemove(fingerprintHex, out _);
        // Removing the entry makes a running loop exit at its next check, though a connection
        // already adopted is not closed here.
        _emPe.TryRemove(fingerprintHex, out _);
    }

    private async Task ManterAsync(string fingerprintHex, TrustedPeer conhecido, CancellationToken ct)
    {
        var espera = EsperaInicial;
        var fingerprint = Convert.FromHexString(fingerprintHex);
        // The dial loop for one trusted peer; it leaves when the entry is forgotten, trust is
        // revoked, no address is known, or the link is disposed.
        while (!ct.IsCancellationRequested)
        {
            // O par pode ter sido desfeito, e o endereço anunciado antes valer nada.
            if (!_emPe.ContainsKey(fingerprintHex)) return;
            if (_confianca.Find(fingerprint) is null)
            {
                _emPe.TryRemove(fingerprintHex, out _);
                return;
            }

            if (!_onde.TryGetValue(fingerprintHex, out var alvo))
            {
                // Ainda ninguém nos contou onde está; a próxima visita do mDNS volta aqui.
                _emPe.TryRemove(fingerprintHex, out _);
                return;
            }

            var deviceId = conhecido.DeviceId;

            var subiu = false;
            try
            {
                using var par = await MutualTls.ConnectAsync(
                    _identidade, alvo.Host, alvo.Port, fingerprint, ct);

                // Reset on a successful handshake, so a link that later drops retries after 2 s
                // again.
                espera = EsperaInicial;
                // Presumably runs for the life of the session; the callback sets subiu so the
                // finally can report the drop.
                deviceId = await _servidor.AdotarAsync(par, new PeerEndpoint(alvo.Host, alvo.Port),
                    aberta => { subiu = true; deviceId = aberta; Changed?.Invoke(new PeerLinkEvent(aberta, conhecido.DisplayName, true)); }, ct);
            }
            catch (OperationCanceledException)
            {
                return; // a aplicação desligou; a ligação perdida não é erro aqui.
            }
            catch (Exception e)
            {
                // Só a primeira falha, ou a queda de uma sessão que chegou a subir,
                // vai para o log; sem spam nas tentativas seguintes.
                if (subiu || espera == EsperaInicial)
                    Log?.Invoke($"ligação com {conhecido.DisplayName} em {alvo.Host}:{alvo.Port} " +
                                $"falhou: {e.GetType().Name}: {e.Message}");
            }
            finally
            {
                if (subiu)
                    Changed?.Invoke(new PeerLinkEvent(deviceId, conhecido.DisplayName, false));
            }

            try
            {
                await Task.Delay(espera, ct);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            // Doubles up to the cap: 2, 4, 8, 16, 30, 30 seconds.
            espera = espera >= EsperaMaxima ? EsperaMaxima
                : TimeSpan.FromTicks(Math.Min(espera.Ticks * 2, EsperaMaxima.Ticks));
            // Reavalia o endereço a cada volta: o host pode ter subido em outra porta.
        }
    }

    public void Dispose()
    {
        // Stops every dial loop through the shared token; loops in delay or connect leave via
        // OperationCanceledException.
        _parar.Cancel();
        _parar.Dispose();
    }
}
