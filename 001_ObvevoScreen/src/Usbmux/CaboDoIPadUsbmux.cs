using System.Net.Sockets;
using System.Runtime.Versioning;
using Obvevo.Core.Screen.Api;
using Obvevo.Screen.MonitorVirtual;

namespace Obvevo.Screen.Usbmux;

/// <summary>
/// O cabo do iPad pelo usbmux: o PC disca, pelo cabo Lightning, a porta do screensocket
/// no iPad. Cada aparelho na lista do usbmux vira um alvo, computado do que as duas coisas
/// disseram (a lista do usbmux e o relógio), e o ritmo da discagem mora em um só lugar,
/// o <see cref="RitmoDoCabo"/>.
///
/// A conexão só vale depois que o iPad mandou o session.hello: quem sabe disso avisa
/// ao <c>AoSessaoFalhar</c> quando ela acaba antes.
///
/// Só roda em x64 nativo (<see cref="UsbmuxNoAr"/>).
/// </summary>
public sealed class CaboDoIPadUsbmux : ICaboDoIPad, IAsyncDisposable
{
    /// <summary>
    /// Called on every tick, outside the lock; if it throws, the tick treats it as false.
    /// </summary>
    private readonly Func<bool> _temParIos;
    private readonly Action<string> _log;
    private readonly ClienteUsbmux _cliente;
    private readonly TimeProvider _relogio;
    private readonly ushort _portaDoIPad;
    private readonly TimeSpan _esperaParaConectado;
    private readonly VigiaUsbmux _vigia;

    // Tudo que troca no serviço: os tiques do relógio e as tarefas de discagem.
    private readonly Lock _trava = new();
    private readonly RitmoDoCabo _ritmo = new();
    private readonly Dictionary<int, Tunel> _tuneis = [];
    private readonly Dictionary<string, int> _ultimoResultado = new(StringComparer.Ordinal);
    private readonly CancellationTokenSource _parar = new();
    private readonly long _t0;

    private ITimer? _timer;
    private int _portaDoLoopback;
    private bool _iniciado, _parado;
    private EstadoDoCaboDoIPad _estado = EstadoDoCaboDoIPad.SemAparelho;

    public CaboDoIPadUsbmux(Func<bool> temParIos, Action<string>? log = null, OpcoesDoCaboDoIPad? opcoes = null)
    {
        opcoes ??= new OpcoesDoCaboDoIPad();

        _temParIos = temParIos;
        _log = log ?? (_ => { });
        _cliente = opcoes.Cliente ?? new ClienteUsbmux();
        _relogio = opcoes.Relogio;
        _portaDoIPad = opcoes.PortaDoIPad;
        _esperaParaConectado = opcoes.EsperaParaConectado;
        // The option can force this either way; otherwise it is true only on native x64 Windows.
        UsbmuxNoAr = opcoes.UsbmuxNoAr ?? X64Nativo();
        // Base for Agora(): every time given to the ritmo is measured from here.
        _t0 = _relogio.GetTimestamp();

        Ligacoes = new LigacoesUsbmuxDoScreen(_relogio);
        _vigia = new VigiaUsbmux(_cliente, _relogio, _log);
        _vigia.Ligou += AoLigar;
        _vigia.Desligou += AoDesligar;
        _vigia.Pareou += AoParear;
        // A service change only recomputes Estado; it does not reschedule.
        _vigia.ServicoMudou += _ => AtualizarEstado();
    }

    /// <summary>Se o cabo tem como ligar: este PC é x64 nativo.</summary>
    public static bool X64Nativo() => OperatingSystem.IsWindows() && ArquiteturaDoWindows() == ArquiteturaDoPc.X64;

    [SupportedOSPlatform("windows")]
    private static ArquiteturaDoPc ArquiteturaDoWindows() => PcDoWindows.Arquitetura();

    public bool UsbmuxNoAr { get; }

    public EstadoDoCaboDoIPad Estado { get { lock (_trava) return _estado; } }

    public event Action? Mudou;

    public LigacoesUsbmuxDoScreen Ligacoes { get; }

    public IReadOnlyList<AparelhoUsbmux> Aparelhos => _vigia.Aparelhos;

    /// Avisos do serviço pros testes: o resultado do Connect e o fim do túnel de um udid.
    internal event Action<string, int>? TentativaTerminou;
    internal event Action<string, int>? TunelFechou;

    public void Iniciar(int portaDoLoopback)
    {
        // On other machines Iniciar is a no-op, and Estado stays SemAparelho.
        if (!UsbmuxNoAr)
        {
            _log("cabo do iPad desligado: este PC não é x64 nativo");
            return;
        }

        lock (_trava)
        {
            // Once disposed, the service never starts again.
            if (_parado) return;
            // A repeat call only updates the loopback port used by later attempts; it does not
            // create a second timer or start the vigia twice.
            _portaDoLoopback = portaDoLoopback;
            if (_iniciado) return;

            _iniciado = true;
            // O relógio só dá o próximo passo; o que faz é um tique.
            _timer = _relogio.CreateTimer(_ => Tique(), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        }

        _log($"cabo do iPad: usbmux em {_cliente.Servico}, porta do iPad {_portaDoIPad}, loopback {portaDoLoopback}");
        _vigia.Iniciar();
    }

    // --- O que a sessão sabe ---------------------------------------------------------

    /// O cable_hint da sessão: discar o cabo já.
    public void AoCableHint(string deviceId)
    {
        lock (_trava)
        {
            if (!_iniciado || _parado) return;
            _ritmo.PedidoDoCabo(Agora());
        }

        _log($"cable_hint de {deviceId}: discando o cabo agora");
        Reagendar();
    }

    /// A conexão do cabo acabou antes do session.hello.
    public void AoSessaoFalhar(int portaRemota)
    {
        // The lookup runs outside the lock; a port the cable never registered is ignored.
        var udid = Ligacoes.UdidDaPorta(portaRemota);
        if (udid is null) return; // não foi o cabo que falhou

        lock (_trava)
        {
            if (_parado) return;
            // The key here is the same port the repasse registered, so this finds the tunnel.
            // SemSessao stops Firmar from promoting it and drops it from Conectado.
            if (_tuneis.TryGetValue(portaRemota, out var tunel)) { tunel.SemSessao = true; tunel.Firme = false; }
            _ritmo.SessaoFalhou(udid, Agora());
        }

        _log($"cabo do iPad {udid}: a conexão da porta {portaRemota} acabou antes do session.hello; tenta de novo a cada {RitmoDoCabo.DepoisDaFalha.TotalSeconds:0} s");
        AtualizarEstado();
        Reagendar();
    }

    /// O usuário escolheu "Agora não": para de discar até o cabo ser desligado.
    public void IgnorarAteDesligar(string udid)
    {
        bool ignorou;
        // The log fires only when Ignorar reports a change; Reagendar always runs.
        lock (_trava) ignorou = !_parado && _ritmo.Ignorar(udid);
        if (ignorou) _log($"cabo do iPad {udid}: \"Agora não\"; sem discar até desligar o cabo");
        Reagendar();
    }

    /// O próximo vencimento de um aparelho no ritmo.
    internal TimeSpan? ProximaDe(string udid) { lock (_trava) return _ritmo.ProximaDe(udid); }

    /// O relógio do cabo: os tempos do ritmo vêm dele.
    internal TimeSpan Agora() => _relogio.GetElapsedTime(_t0);

    // --- A vida do aparelho ----------------------------------------------------------

    private void AoLigar(AparelhoUsbmux aparelho)
    {
        lock (_trava)
        {
            _ritmo.Ligou(aparelho.Udid, aparelho.DeviceId, Agora());
            // Forgetting the last result makes the next refusal log even if its code repeats.
            _ultimoResultado.Remove(aparelho.Udid);
        }
        AtualizarEstado();
        Reagendar();
    }

    private void AoDesligar(AparelhoUsbmux aparelho, bool deVerdade)
    {
        bool ignorava;
        lock (_trava)
        {
            // Read before Desligou, which may clear the "Agora não".
            ignorava = _ritmo.Ignorado(aparelho.Udid);
            _ritmo.Desligou(aparelho.Udid, deVerdade);
        }
        if (deVerdade && ignorava) _log($"cabo do iPad {aparelho.Udid}: desligado; o \"Agora não\" acabou");
        AtualizarEstado();
        Reagendar();
    }

    private void AoParear(AparelhoUsbmux aparelho)
    {
        lock (_trava) _ritmo.Pareou(aparelho.Udid, Agora());
        Reagendar();
    }

    // --- O tique ---------------------------------------------------------------------

    private void Tique()
    {
        int porta;
        bool temIos;
        IReadOnlyList<(string, long)> vencidos;
        // The trust store is asked outside the lock; a failure counts as no iOS pair.
        try { temIos = _temParIos(); }
        catch (Exception erro) { _log("cabo do iPad: o trust store falhou: " + erro.Message); temIos = false; }
        var ignorados = Ligacoes.Politica.Ignored;

        lock (_trava)
        {
            if (_parado || !_iniciado) return;
            porta = _portaDoLoopback;
            // With nothing ignored, no predicate is passed.
            vencidos = _ritmo.Vencidos(Agora(), temIos, ignorados.Count == 0 ? null : ignorados.Contains);
            // Every due device is marked under the same lock that listed it, before any attempt
            // starts.
            foreach (var (udid, _) in vencidos) _ritmo.Comecou(udid);
        }

        foreach (var (udid, deviceId) in vencidos)
            _ = Task.Run(() => TentarAsync(udid, deviceId, porta));
        Reagendar();
    }

    /// Uma tentativa: o Connect na porta do iPad, e o túnel repassado pela do loopback.
    private async Task TentarAsync(string udid, long deviceId, int portaDoLoopback)
    {
        var ct = _parar.Token;
        ConexaoUsbmux conexao;
        try { conexao = await _cliente.ConectarAsync(deviceId, _portaDoIPad, ct).ConfigureAwait(false); }
        catch (Exception erro) { if (!ct.IsCancellationRequested) Recusado(udid, -1, erro.Message); return; }
        if (!conexao.Aberta) { Recusado(udid, conexao.Resultado, ProtocoloUsbmux.NomeDoResultado(conexao.Resultado)); return; }

        RepasseUsbmux repasse;
        try
        {
            repasse = await RepasseUsbmux.AbrirAsync(
                conexao.Tunel!, portaDoLoopback,
                porta => Ligacoes.Registrar(porta, udid),
                Ligacoes.Soltar, ct).ConfigureAwait(false);
        }
        catch (Exception erro)
        {
            if (!ct.IsCancellationRequested) Recusado(udid, -1, $"o listener de loopback na porta {portaDoLoopback} não atendeu: {erro.Message}");
            return;
        }

        var tunel = new Tunel(udid, repasse, Agora());
        bool caiuNoParado, semSessao;
        TimeSpan vida;
        lock (_trava)
        {
            // DisposeAsync has already emptied _tuneis, so nobody else would close this repasse.
            if (_parado) caiuNoParado = true;
            else
            {
                caiuNoParado = false;
                _ritmo.AbriuTunel(udid);
                // Recording 0 makes a later refusal log again, even with the same code as before.
                _ultimoResultado[udid] = 0;
                _tuneis[repasse.PortaLocal] = tunel;
                // Passado esse tempo sem falha de sessão, o túnel conta como conectado.
                tunel.Espera = _relogio.CreateTimer(_ => Firmar(tunel), null, _esperaParaConectado, Timeout.InfiniteTimeSpan);
            }
        }
        if (caiuNoParado)
        {
            repasse.Dispose(); // o serviço partiu durante o Connect: o túnel não tem dono
            return;
        }
        _log($"cabo do iPad {udid}: túnel aberto até a porta {_portaDoIPad} do iPad, repasse pela porta local {repasse.PortaLocal}");
        TentativaTerminou?.Invoke(udid, 0);

        await repasse.Fim.ConfigureAwait(false);
        // After DisposeAsync the tunnel is already gone from _tuneis, and the ritmo is left alone.
        lock (_trava)
        {
            _tuneis.Remove(repasse.PortaLocal);
            tunel.Espera?.Dispose();
            semSessao = tunel.SemSessao;
            vida = Agora() - tunel.Abriu;
            if (!_parado) _ritmo.FechouTunel(udid, Agora(), semSessao);
        }
        _log($"cabo do iPad {udid}: túnel da porta {repasse.PortaLocal} fechado em {vida.TotalSeconds:0.0} s " +
            $"({repasse.BytesParaOPc} B do iPad, {repasse.BytesParaOIPad} B do PC{(semSessao ? ", sem sessão" : "")})");
        AtualizarEstado();
        Reagendar();
        TunelFechou?.Invoke(udid, repasse.PortaLocal);
    }

    private void Recusado(string udid, int resultado, string motivo)
    {
        bool mudou;
        lock (_trava)
        {
            if (_parado) return;
            _ritmo.Recusou(udid, Agora());
            // Each udid logs only when its result code changes. Every exception shares -1, so a
            // new message with -1 is not logged.
            mudou = !_ultimoResultado.TryGetValue(udid, out var anterior) || anterior != resultado;
            _ultimoResultado[udid] = resultado;
        }
        if (mudou) _log($"cabo do iPad {udid}: Connect na porta {_portaDoIPad}: {motivo}");
        Reagendar();
        TentativaTerminou?.Invoke(udid, resultado);
    }

    private void Firmar(Tunel tunel)
    {
        lock (_trava)
        {
            // The timer can fire after the tunnel closed or after a session failure; neither may
            // become Conectado.
            if (_parado || tunel.SemSessao || !_tuneis.ContainsValue(tunel)) return;
            tunel.Firme = true;
        }
        AtualizarEstado();
    }

    // --- O relógio e o estado --------------------------------------------------------

    private void Reagendar()
    {
        lock (_trava)
        {
            if (_parado || _timer is null) return;
            var proximo = _ritmo.ProximoVencimento();
            // With nothing due, the timer is disarmed.
            if (proximo is null) { _timer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan); return; }

            var espera = proximo.Value - Agora();
            if (espera > TimeSpan.Zero) { _timer.Change(espera, Timeout.InfiniteTimeSpan); return; }
            // Already overdue: the timer is disarmed and Tique runs on the pool after the lock is
            // released, since Tique takes the lock itself.
            _timer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        }
        _ = Task.Run(Tique);
    }

    private void AtualizarEstado()
    {
        EstadoDoCaboDoIPad novo;
        lock (_trava)
        {
            // Priority order: not started, then service known to be down (null means unknown and
            // falls through), then a firm tunnel with a session, then any device attached.
            novo = !_iniciado ? EstadoDoCaboDoIPad.SemAparelho
                : _vigia.ServicoNoAr == false ? EstadoDoCaboDoIPad.SemServicoDaApple
                : _tuneis.Values.Any(t => t.Firme && !t.SemSessao) ? EstadoDoCaboDoIPad.Conectado
                : _ritmo.Ligados.Count > 0 ? EstadoDoCaboDoIPad.AparelhoLigado
                : EstadoDoCaboDoIPad.SemAparelho;
            // Mudou fires only on a real change, and outside the lock.
            if (novo == _estado) return;
            _estado = novo;
        }
        _log($"cabo do iPad: {novo}");
        Mudou?.Invoke();
    }

    public async ValueTask DisposeAsync()
    {
        List<Tunel> tuneis;
        lock (_trava)
        {
            // A second call does nothing.
            if (_parado) return;
            _parado = true;
            // Disposing the timer under the lock, after _parado is set, keeps Reagendar from
            // rearming it.
            _timer?.Dispose();
            tuneis = [.. _tuneis.Values];
            _tuneis.Clear();
        }
        // Cancel comes after _parado, so attempts that wake up see the stop and do not touch the
        // ritmo.
        _parar.Cancel();
        // Tunnels are closed outside the lock.
        foreach (var tunel in tuneis) { tunel.Espera?.Dispose(); tunel.Repasse.Dispose(); }
        await _vigia.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Bookkeeping for one open repasse. Firme and SemSessao change only under _trava.
    /// </summary>
    private sealed class Tunel(string udid, RepasseUsbmux repasse, TimeSpan abriu)
    {
        public readonly string Udid = udid;
        public readonly RepasseUsbmux Repasse = repasse;
        public readonly TimeSpan Abriu = abriu;
        public bool Firme, SemSessao;
        public ITimer? Espera;
    }
}
