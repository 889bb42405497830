using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Obvevo.Core.Protocol;
using Makaretu.Dns;

namespace Obvevo.Core.Discovery;

/// <summary>
/// mDNS discovery (multicast on <c>_obvevo._tcp</c>), both ways:
/// it listens (watching the service) and announces (advertising it).
/// </summary>
/// <remarks>
/// A bad announcement never throws: a TXT that does not decode (protocol out
/// of range, malformed payload) is reported through <see cref="DeviceRejected"/>
/// and dropped. This class only relays; the decision to ignore/connect
/// is for whoever listens.
///
/// Given an interface IP, only the adapters holding that IP are used
/// (typically the active Wi-Fi adapter) — otherwise the announcement may go
/// out on the WSL/Hyper-V switch. If no adapter holds it, all operational
/// adapters are used.
/// </remarks>
public sealed class MdnsDiscovery : IDisposable
{
    private readonly MulticastService _mdns;
    private readonly ServiceDiscovery _sd;
    /// <summary>
    /// Start is guarded by this flag because browsing and advertising both need the service
    /// running, but it must only be started once.
    /// </summary>
    private Boolean _iniciado;

    // estado de reconciliação (SRV e A chegam em pacotes diferentes)
    private readonly Dictionary<String, DiscoveryRecord> _lidos = new();
    /// <summary>
    /// SRV data is kept per instance name and addresses per host name, because the two arrive in
    /// separate packets and are joined later in Entregar.
    /// </summary>
    private readonly Dictionary<String, (DomainName Host, UInt16 Port)> _srv = new();
    private readonly Dictionary<DomainName, List<IPAddress>> _enderecos = new();
    private readonly Dictionary<String, String> _entregues = new();
    private readonly System.Threading.Lock _trava = new();

    /// <param name="interfaceIp">Adapter bound to the local IP (multicast source);
    /// <c>null</c> = let the stack choose (test).</param>
    public MdnsDiscovery(IPAddress? interfaceIp = null)
    {
        _mdns = new MulticastService(placas => Filtrar(placas, interfaceIp));
        _sd = new ServiceDiscovery(_mdns);
    }

    /// <summary>Um aparelho inteiro apareceu (TXT validado + endereço + porta).</summary>
    public event Action<DiscoveredDevice>? DeviceFound;

    /// <summary>Anúncio ACHADO mas REJEITADO (nome do serviço + motivo): protocolo fora da faixa ou TXT mal formado — nunca explode.</summary>
    public event Action<String, String>? DeviceRejected;

    private static IEnumerable<NetworkInterface> Filtrar(IEnumerable<NetworkInterface> placas, IPAddress? ip)
    {
        var operacionais = placas.Where(p => p.OperationalStatus == OperationalStatus.Up);
        if (ip is null) return operacionais;
        var alvo = operacionais.ToList().Where(p =>
            p.GetIPProperties().UnicastAddresses.Any(u => u.Address.Equals(ip)))
            .ToList();
        // If no operational adapter holds the given IP, fall back to all operational adapters
        // rather than sending on none.
        return alvo.Count > 0 ? alvo : operacionais;
    }

    public void StartBrowsing()
    {
        // Each newly seen instance or newly available network interface triggers another query, so
        // records missed earlier can still arrive.
        _sd.ServiceInstanceDiscovered += (_, _) =>
            _sd.QueryServiceInstances("_obvevo._tcp");
        _mdns.AnswerReceived += (_, e) => Ler(e.Message);
        _mdns.NetworkInterfaceDiscovered += (_, _) =>
            _sd.QueryServiceInstances("_obvevo._tcp");
        Iniciar();
        // The first query is sent after the service starts; a query sent before start would have
        // no socket to go out on.
        _sd.QueryServiceInstances("_obvevo._tcp");
    }

    /// <summary>Pede de novo quem existe na rede (o usuário toca "procurar de novo") e zera o que já foi entregue, para quem falhou poder ser achado outra vez.</summary>
    public void Rebrowse()
    {
        lock (_trava)
        {
            _lidos.Clear();
            _srv.Clear();
            _enderecos.Clear();
            // Clearing the delivered signatures is what lets an already-reported device raise
            // DeviceFound again after a rebrowse.
            _entregues.Clear();
        }
        _sd.QueryServiceInstances("_obvevo._tcp");
    }

    public void Advertise(DiscoveryRecord record, Int32 port, IPAddress address)
    {
        var profile = new ServiceProfile(
            record.DisplayName, "_obvevo._tcp", (UInt16)port, [address]);

        // The profile builds its own TXT record; it is dropped so the only TXT published is the
        // one carrying the encoded record fields.
        profile.Resources.RemoveAll(r => r.Type == DnsType.TXT);

        var txt = new TXTRecord { Name = profile.FullyQualifiedName };
        foreach (var (chave, valor) in DiscoveryTxt.Encode(record))
            txt.Strings.Add($"{chave}={valor}");
        profile.Resources.Add(txt);

        Iniciar();
        _sd.Advertise(profile);
        _sd.Announce(profile);
    }

    private void Iniciar()
    {
        if (_iniciado) return;
        _iniciado = true;
        _mdns.Start();
    }

    private void Ler(Message mensagem)
    {
        // Answers and additional records are read together because responders often put SRV and A
        // records in the additional section.
        var registros = mensagem.Answers.Concat(mensagem.AdditionalRecords).ToList();
        var rejeitados = new List<(String Instancia, String Motivo)>();
        lock (_trava)
        {
            foreach (var txt in registros.OfType<TXTRecord>())
            {
                var instancia = txt.Name.ToString();
                if (!instancia.Contains("_obvevo._tcp")) continue;
                var kv = new Dictionary<String, String>();
                foreach (var s in txt.Strings)
                {
                    var i = s.IndexOf('=');
                    // Only the first '=' splits the pair, so values may contain '='; entries
                    // without a key (i <= 0) are skipped.
                    if (i > 0) kv[s[..i]] = s[(i + 1)..];
                }
                try
                {
                    _lidos[instancia] = DiscoveryTxt.Decode(kv);
                }
                catch (TxtRecordException e)
                {
                    // Rejections are collected and raised after the lock is released so handlers
                    // cannot deadlock or stall packet processing.
                    rejeitados.Add((instancia, e.Message));
                }
            }
            foreach (var srv in registros.OfType<SRVRecord>())
            {
                var instancia = srv.Name.ToString();
                if (instancia.Contains("_obvevo._tcp"))
                    _srv[instancia] = (srv.Target, srv.Port);
            }
            foreach (var a in registros.OfType<AddressRecord>())
            {
                if (!_enderecos.TryGetValue(a.Name, out var lista))
                {
                    lista = [];
                    _enderecos[a.Name] = lista;
                }
                if (!lista.Contains(a.Address)) lista.Add(a.Address);
            }
        }
        foreach (var (instancia, motivo) in rejeitados)
            DeviceRejected?.Invoke(instancia, motivo);
        Entregar();
    }

    private void Entregar()
    {
        List<DiscoveredDevice> prontos = [];
        lock (_trava)
        {
            foreach (var (instancia, record) in _lidos)
            {
                if (!_srv.TryGetValue(instancia, out var servico)) continue;
                if (!_enderecos.TryGetValue(servico.Host, out var ips) || ips.Count == 0) continue;
                var assinatura = $"{servico.Port}|{String.Join(',', ips)}";
                if (_entregues.TryGetValue(instancia, out var antes) && antes == assinatura) continue;
                _entregues[instancia] = assinatura;
                // The address list is copied so later packets appending to the shared list do not
                // change an already delivered device.
                prontos.Add(new DiscoveredDevice(record, instancia, ips.ToArray(), servico.Port));
            }
        }
        foreach (var dispositivo in prontos)
            DeviceFound?.Invoke(dispositivo);
    }

    public void Dispose()
    {
        _sd.Dispose();
        _mdns.Dispose();
    }
}
