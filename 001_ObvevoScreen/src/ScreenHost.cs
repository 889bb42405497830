/*
 * Accepts screen channels from tablets, builds one session per channel and decides each session's
 * Hello. The Hello is checked in order for version, decoder, busy, licence, mode and
 * authorization, and may wait on the owner's PC20 dialog. An accepted session then gets a shared
 * screen (an optional virtual monitor plus the video) through AdquirirTelaAsync and is handed that
 * screen to transmit. Everything mutable (active session, pending dialog, screen and its owner,
 * courtesy timer, resume windows, refusals) sits under _trava, and events and UI calls are made
 * after leaving it. When a session ends, SessaoTerminou puts the screen into courtesy and opens or
 * closes the device's resume window, so a quick reconnect can reuse the screen and skip consent.
 * ShutdownAsync writes those windows to a file that the constructor reads back on the next run.
 */
using Obvevo.Core.Screen.Api;
using Obvevo.Core.Screen.Protocol;
using Obvevo.Screen.Display;
using Obvevo.Screen.MonitorVirtual;
using Obvevo.Screen.Sessao;

namespace Obvevo.Screen;

/// <summary>Hospeda as sessões de Screen e expõe o contrato público do Screen.</summary>
public sealed class ScreenHost : IScreenHosting, IAsyncDisposable
{
    /// <summary>Por quanto tempo o PC20 espera o dono responder antes de desistir sozinho.</summary>
    public static readonly TimeSpan PrazoDoConsentimento = TimeSpan.FromSeconds(60);

    /// <summary>Quanto o PC guarda a recusa de alguém, para a reconexão automática dele não virar um PC20 a cada tentativa.</summary>
    public static readonly TimeSpan BloqueioAposRecusa = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Evaluated once, on the first read of PcX64Nativo; off Windows it is false without calling
    /// PcDoWindows at all.
    /// </summary>
    private static readonly Lazy<bool> X64Nativo =
        new(() => OperatingSystem.IsWindows()
                  && PcDoWindows.Arquitetura() == ArquiteturaDoPc.X64);

    /// <summary>O pedido de consentimento que ainda espera o clique: só um por host.</summary>
    private sealed class PedidoDeConsentimento
    {
        /// <summary>
        /// Holds the linked token source that cancels the dialog, plus the ids used to tell whose
        /// dialog it is.
        /// </summary>
        public PedidoDeConsentimento(string deviceId, int sessaoId, CancellationTokenSource cancelar)
            => (DeviceId, SessaoId, Cancelar) = (deviceId, sessaoId, cancelar);

        /// <summary>
        /// DeviceId lets Revoke find a pending dialog for a forgotten device; SessaoId lets
        /// OcupadoPor, FaseAtual and CancelarConsentimento match the dialog to its session.
        /// </summary>
        public string DeviceId { get; }
        public int SessaoId { get; }
        public CancellationTokenSource Cancelar { get; }
    }

    /// <summary>O outro monitor não abriu e o consentimento só cobria o estender.</summary>
    private sealed class EspelhoPedeConsentimento : Exception
    {
        /// <summary>
        /// Thrown by AdquirirTelaAsync when the virtual monitor fails and the approval covers only
        /// extend; DecidirAsync catches it, asks a mirror PC20 and retries the acquisition.
        /// </summary>
        public EspelhoPedeConsentimento() : base("o espelho pede o PC20") { }
    }

    private readonly ScreenHostConfig _config;
    private readonly DependenciasDoHost _dep;
    private readonly RegistroDoScreen _registro;
    /// <summary>
    /// One touch state shared by every session this host builds; seeded from the PC's current lock
    /// and screen-off flags and then kept current by AoMudarOPc and SetTouchEnabled.
    /// </summary>
    private readonly EstadoDoToque _toque;

    /// <summary>
    /// The one session that holds the PC; set only in DecidirAsync's handover and cleared in
    /// SessaoTerminou.
    /// </summary>
    private Sessao.Sessao? _ativa;
    /// <summary>A sessão já consentida que ainda não virou a ativa.</summary>
    private Sessao.Sessao? _emPreparo;
    /// <summary>
    /// Session ids start at 1 because Aceitar uses 0 to mean the host has already shut down.
    /// </summary>
    private int _contadorDeIds;
    /// <summary>
    /// A separate counter, advanced only when a session reaches Preparando, and passed to
    /// Transmitir.
    /// </summary>
    private int _contadorDeSessoes;

    /// <summary>
    /// At most one open dialog per host; set by PedirConsentimentoAsync and cleared in its finally
    /// or by CancelarConsentimento.
    /// </summary>
    private PedidoDeConsentimento? _consentimento;

    /// <summary>
    /// Ordinal copies of the config tables, so SetMode, SetPlacement and Revoke change them without
    /// touching the config.
    /// </summary>
    private readonly Dictionary<string, ScreenMode> _modos;
    private readonly Dictionary<string, ScreenPlacement> _posicoes;
    /// <summary>
    /// Last phase sent to the UI; EmitirFase compares against it to skip repeats.
    /// </summary>
    private ScreenPhase? _ultimaFase;
    /// <summary>
    /// Info of the last active session, used to label the Paused phase after the session is gone.
    /// </summary>
    private ScreenSessionInfo? _ultimaInfo;
    /// <summary>
    /// Time of the last wake request, for AcordarTela's one-per-second limit.
    /// </summary>
    private DateTimeOffset? _ultimoAcordar;

    /// <summary>
    /// Set by ShutdownAsync; afterwards Aceitar answers every new channel with a BYE.
    /// </summary>
    private bool _desligado;

    // A tela, a dona dela e o relógio da cortesia: tudo sob _trava.
    private TelaAberta? _tela;
    /// <summary>
    /// Id of the session that owns _tela. A non-null _tela with a null owner is the courtesy state,
    /// waiting for the tablet to return.
    /// </summary>
    private int? _telaDono;
    /// <summary>
    /// End of the courtesy period, shown in the Paused phase.
    /// </summary>
    private DateTimeOffset? _cortesiaAte;
    /// <summary>
    /// One-shot timer that calls ExpirarCortesia; disposed whenever the screen is reattached,
    /// replaced or removed.
    /// </summary>
    private ITimer? _timerCortesia;

    /// <summary>Só um aquecimento de tela por vez.</summary>
    private readonly SemaphoreSlim _trilhoDaTela = new(1, 1);
    /// <summary>
    /// Guards every field above and below; callers copy what they need and raise events or await
    /// only after leaving it.
    /// </summary>
    private readonly Lock _trava = new();

    /// <summary>
    /// Every live session by id, including those still deciding their Hello; entries are removed in
    /// SessaoTerminou.
    /// </summary>
    private readonly Dictionary<int, Sessao.Sessao> _sessoes = [];
    /// <summary>
    /// Device id to the instant its PC20 refusal expires; an expired entry is dropped the next time
    /// the device asks.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _bloqueados = new(StringComparer.Ordinal);
    /// <summary>
    /// The mode the device's last consent covered. A Mirror approval allows resuming in either
    /// mode, while an Extend approval allows only extend (see RetomadaPermitida).
    /// </summary>
    private readonly Dictionary<string, ScreenMode> _aprovados = new(StringComparer.Ordinal);
    /// <summary>
    /// Resume windows per device. A null value marks a device whose session is live, and a date
    /// means it may resume without PC20 until then.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset?> _janelas = new(StringComparer.Ordinal);
    /// <summary>
    /// Timers that run FecharJanela when a dated window ends, at most one per device.
    /// </summary>
    private readonly Dictionary<string, ITimer> _janelasAgendadas = new(StringComparer.Ordinal);
    /// <summary>
    /// Devices already shown the ExtendUnavailable phase, so that phase appears once per device
    /// until Revoke.
    /// </summary>
    private readonly HashSet<string> _avisadosSemOutroMonitor = new(StringComparer.Ordinal);
    /// <summary>
    /// Devices whose extend fell back to mirror. A later Mirror Hello from them is upgraded to
    /// Extend, and AoMudarAsSaidas reconnects them when a second monitor appears.
    /// </summary>
    private readonly HashSet<string> _querEstender = new(StringComparer.Ordinal);
    /// <summary>
    /// Reason reported with the Paused phase; SoltarTela sets it from the courtesy period.
    /// </summary>
    private ScreenPauseReason _motivoDaCortesia = ScreenPauseReason.Dropped;

    /// <summary>
    /// Builds the host from config and dependencies; resume grants from the config and from the
    /// previous run's file are loaded here, before any channel arrives.
    /// </summary>
    public ScreenHost(ScreenHostConfig config, DependenciasDoHost dependencias)
    {
        _config = config;
        _dep = dependencias;
        _registro = dependencias.Registro;
        _toque = new EstadoDoToque(config.TouchEnabled)
        {
            Bloqueado = dependencias.Ambiente.Bloqueado,
            TelaApagada = dependencias.Ambiente.TelaApagada,
        };
        _modos = new Dictionary<string, ScreenMode>(config.Modes, StringComparer.Ordinal);
        _posicoes = new Dictionary<string, ScreenPlacement>(config.Placements, StringComparer.Ordinal);
        // Unsubscribed again at the end of ShutdownAsync.
        _dep.Ambiente.Mudou += AoMudarOPc;
        // Log lines go straight to Event, not through Emitir.
        _registro.Linha += linha => Event?.Invoke(new ScreenEvent.Log(linha));

        // As duas fontes das retomadas: a configuração e o arquivo gravado na saída anterior.
        var concessoes = new Dictionary<string, DateTimeOffset>(
            config.ResumeGrants, StringComparer.Ordinal);
        // Entries read from the file overwrite config entries that have the same key.
        if (config.ArquivoDeRetomadas is { } arquivo)
        {
            foreach (var (chaveBruta, ate) in RetomadasPersistidas.Consumir(
                         arquivo, _dep.Relogio.GetUtcNow()))
                concessoes[chaveBruta] = ate;
        }
        // Grants whose end has already passed are skipped inside HerdarRetomadas.
        HerdarRetomadas(concessoes);
    }

    public bool Enabled => _config.Enabled;
    /// <summary>
    /// Both the cable link and a native x64 PC are needed.
    /// </summary>
    public bool SupportsUsbmux => _dep.Cabo.UsbmuxNoAr && _dep.X64Nativo;

    /// <summary>Windows x64 nativo.</summary>
    public static bool PcX64Nativo => X64Nativo.Value;
    public event Action<ScreenEvent>? Event;

    /// <summary>Em estender sem o driver do monitor virtual pronto o pedido cai no espelho.</summary>
    public ScreenMode ModoEfetivo(ScreenMode pedido) =>
        pedido == ScreenMode.Extend && _dep.OutrosMonitores.State != DriverState.Instalado
            ? ScreenMode.Mirror
            : pedido;

    /// <summary>A retomada de antes: o consentimento que aprovou e o prazo da janela. Sem o tablet reabrir o canal nada disso vale.</summary>
    private void HerdarRetomadas(IReadOnlyDictionary<string, DateTimeOffset> concessoes)
    {
        // Each unexpired grant restores the approval and a dated window, with a timer to close it.
        // For example, a grant ending three minutes from now closes in three minutes.
        var agora = _dep.Relogio.GetUtcNow();
        foreach (var (deviceId, ate) in concessoes)
        {
            if (ate <= agora)
                continue;
            // The stored key carries both the device id and the approved mode, and
            // RetomadasPersistidas.Ler splits them.
            var (chave, modo) = RetomadasPersistidas.Ler(deviceId);
            using (_trava.EnterScope())
            {
                _aprovados[chave] = modo;
                _janelas[chave] = ate;
                AgendarFechamentoDaJanela(chave, ate - agora);
            }
            _registro.Registrar($"retomada herdada da execução anterior: {chave} até {ate:O}");
        }
    }

    /// <summary>
    /// A throwing subscriber is only logged, so it cannot abort the decision or teardown code that
    /// called Emitir.
    /// </summary>
    private void Emitir(ScreenEvent e)
    {
        try { Event?.Invoke(e); }
        catch (Exception ex) { _registro.Registrar("aviso: assinante do evento falhou: " + ex.Message); }
    }

    /// <summary>
    /// Every audit line is both logged with an "audit " prefix and raised as an Audit event.
    /// </summary>
    private void Auditar(string texto)
    {
        _registro.Registrar("audit " + texto);
        Emitir(new ScreenEvent.Audit(texto));
    }

    /// <summary>Traduz a oferta em canal, aceita e completa o Task só quando a conexão inteira acaba.</summary>
    public Task AcceptAsync(
        ScreenChannelOffer offer, Stream tls, ReadOnlyMemory<byte> leftover, CancellationToken ct)
    {
        // The stream channel is given the bytes already read past the handshake as leftover, so
        // the protocol reader starts from them.
        var canal = new CanalDeStream(
            tls, leftover, _dep.RelogioDaSessao, _registro.Registrar);
        var sessao = Aceitar(canal, offer);
        // A null session means the host is shut down; the returned task only waits for the BYE to
        // be written.
        if (sessao is null)
            return EsperarEscritaAsync(canal);
        // Cancelling the token ends the session with Normal. EsperarFimAsync disposes the
        // registration.
        var registro = ct.Register(() =>
            sessao.Encerrar(
                new MotivoDeFim.Encerramento(),
                new ScreenBye(ScreenByeCode.Normal, "o Obvevo no PC está saindo")));
        // The task completes when the session ends and its final BYE has been written or timed
        // out.
        return EsperarFimAsync(sessao, canal, registro);
    }

    /// <summary>
    /// The token registration is disposed only after the session ends, so cancelling before that
    /// ends the session with Normal and cancelling later does nothing.
    /// </summary>
    private async Task EsperarFimAsync(
        Sessao.Sessao s, CanalDeStream canal, CancellationTokenRegistration registro)
    {
        try
        {
            await s.Fim.ConfigureAwait(false);
            await EsperarEscritaAsync(canal).ConfigureAwait(false);
        }
        finally
        {
            registro.Dispose();
        }
    }

    /// <summary>Espera o BYE de saída sair pela escrita, com prazo.</summary>
    private Task EsperarEscritaAsync(CanalDeStream canal) =>
        Task.WhenAny(canal.EscritaAcabou, Task.Delay(_config.Prazos.FechamentoComBye + TimeSpan.FromMilliseconds(500)));

    /// <summary>Monta a sessão e a inicia.</summary>
    /// <remarks>Retorna null quando o host já desligou: o canal recebe o BYE e é fechado aqui.</remarks>
    internal Sessao.Sessao? Aceitar(ICanalDeTela canal, ScreenChannelOffer offer)
    {
        // The id is taken under the lock, so a shutdown that sets _desligado at the same time
        // cannot leave a numbered session unregistered.
        int id;
        using (_trava.EnterScope())
        {
            if (_desligado)
                id = 0;
            else
                id = ++_contadorDeIds;
        }
        if (id == 0)
        {
            // The channel is started with no-op handlers only so that it can send the BYE; it is
            // closed 200 ms later.
            canal.Iniciar(static (_, _) => { }, static _ => { });
            canal.Enviar(ScreenFrameType.Bye, new ScreenBye(ScreenByeCode.Normal,
                "o Obvevo no PC está saindo").Encode(), true, null);
            canal.Fechar(TimeSpan.FromMilliseconds(200));
            return null;
        }
        // The Hello is decided on the thread pool, so the channel reader keeps running while the
        // PC20 dialog or the screen setup waits.
        var ganchos = new GanchosDaSessao
        {
            RecebeuHello = (s, h) =>
                Task.Run(() => DecidirComSeguranca(s, h)),
            MudouEstado = _ => PublicarFase(),
            PedirParaAcordar = AcordarTela,
            Terminou = SessaoTerminou,
        };
        var sessao = new Sessao.Sessao(
            id, offer.Peer, offer.Transport, offer.LoopbackRemotePort,
            offer.Authorization, offer.Capabilities, canal, ganchos, _toque,
            _dep.Injetor, _dep.Ambiente.AreaDeTrabalhoVirtual,
            _dep.RelogioDaSessao, _config.Prazos, _registro,
            _config.CsvPorQuadro ? RegistroDoScreen.PastaPadrao : null);
        // The session is registered before Iniciar, so OcupadoPor, DonoEncerrando and
        // SessaoTerminou can find it as soon as it runs.
        using (_trava.EnterScope())
            _sessoes[id] = sessao;
        // A name saved in the trust store takes precedence over the name from the opening.
        if (_dep.NomeNoTrustStore(offer.Peer) is { } nomeGravado)
            sessao.AdotarNomeDaAbertura(nomeGravado);
        _registro.Registrar(
            $"canal screen de {offer.Peer.DeviceId} ({sessao.Nome}) " +
            $"transporte={(offer.Transport == ScreenTransportKind.Usb ? "usb" : "wifi")} " +
            $"autorizacao={offer.Authorization.GetType().Name}");
        sessao.Iniciar();
        return sessao;
    }

    /// <summary>Decide o Hello fora do leitor; uma falha vira BYE e fase de falha.</summary>
    private async Task DecidirComSeguranca(Sessao.Sessao s, ScreenHelloPayload h)
    {
        // Any exception from the decision ends the session with an Internal BYE and publishes a
        // Failed phase, instead of being lost in the Task.Run.
        try { await DecidirAsync(s, h).ConfigureAwait(false); }
        catch (Exception ex)
        {
            _registro.Registrar($"sessao {s.Id} erro na decisão: {ex}");
            s.Encerrar(new MotivoDeFim.FalhaNoPreparo(ex.Message),
                new ScreenBye(ScreenByeCode.Internal, "erro no PC"));
            EmitirFase(new ScreenPhase.Failed(new ScreenFailure.Internal(ex.Message)));
        }
    }

    /// <summary>Hello: decide se o tablet vira o monitor e em que modo.</summary>
    private async Task DecidirAsync(Sessao.Sessao s, ScreenHelloPayload h)
    {
        // The checks run in a fixed order (version, decoder, busy, licence), and each refusal
        // returns before any state is changed.
        var deviceId = s.DeviceId;
        var nome = s.Nome;
        if (h.Proto != ScreenWire.ProtocolVersion)
        {
            s.Recusar(ScreenByeCode.VersionMismatch,
                $"proto {h.Proto} incompatível; o PC fala 1");
            EmitirFase(new ScreenPhase.Failed(new ScreenFailure.TabletOutdated()));
            return;
        }
        // Only a tablet that lists an AVC decoder can go on; its other decoders are not looked at.
        if (!h.Decoders.Any(d => d.Mime == ScreenWireNames.Of(ScreenMime.Avc)))
        {
            s.Recusar(ScreenByeCode.NoDecoder, "tablet sem decodificador video/avc");
            EmitirFase(new ScreenPhase.Failed(new ScreenFailure.TabletOutdated()));
            return;
        }
        // Checked again at the handover, since another session may take the PC while this one
        // waits for PC20.
        if (OcupadoPor(s) is { } ativo)
        {
            RecusarOcupado(s, ativo);
            return;
        }
        if (!_dep.IsEntitled())
        {
            Auditar($"recusado {nome} ({deviceId}): licença");
            s.Recusar(ScreenByeCode.LicenceExpired, "licença do PC expirou");
            return;
        }
        // O modo que o dono escolheu vale antes do que o tablet pede.
        ScreenMode modo;
        // Mode precedence: the owner's callback, then the mode saved by SetMode, then the Hello.
        // For example, with neither of the first two set, a Mirror Hello from a device in
        // _querEstender becomes Extend.
        var querEstender = false;
        var modoEscolhido = _dep.ModoEscolhido?.Invoke(deviceId);
        using (_trava.EnterScope())
        {
            if ((modoEscolhido ?? (_modos.TryGetValue(deviceId, out var salvo) ? salvo : (ScreenMode?)null)) is { } dono)
            {
                modo = dono;
                // An owner's explicit Mirror clears the pending wish to extend.
                if (dono == ScreenMode.Mirror)
                    _querEstender.Remove(deviceId);
            }
            else if (h.Mode == ScreenMode.Mirror && _querEstender.Contains(deviceId))
            {
                modo = ScreenMode.Extend;
                querEstender = true;
            }
            else
                modo = h.Mode;
        }
        if (querEstender)
            Auditar($"{nome} ({deviceId}) pediu espelho depois de um estender que caiu no espelho: vale o estender");
        // modoPedido keeps the requested mode, so an Extend that fell back to Mirror is detected
        // just below.
        var modoPedido = modo;
        modo = ModoEfetivo(modoPedido);
        var semOutroMonitor = modoPedido == ScreenMode.Extend && modo == ScreenMode.Mirror;
        s.DefinirModo(modo);
        if (semOutroMonitor)
            AvisarSemOutroMonitor(s, "nenhum monitor além do principal");
        var agora = _dep.Relogio.GetUtcNow();
        var consentimentoNecessario = false;
        // cobre is the mode the stored approval will cover; a resume can replace it with the mode
        // already approved.
        ScreenMode cobre = modo;
        string? serialDoCabo = null;

        // An invite authorizes at once; loopback depends on which USB origin opened the port;
        // every other authorization needs an open resume window or a PC20.
        switch (s.Autorizacao)
        {
            case ScreenAuthorization.Invite inv:
                Auditar($"autorizado {nome} ({deviceId}) por convite {inv.ScreenId}");
                break;
            case ScreenAuthorization.Loopback:
                // Only a loopback port with a recorded USB origin can skip PC20 here.
                if (s.PortaLoopback is { } porta && _dep.Usb.OriginForLoopbackPort(porta) is { } origem)
                {
                    // Only an Automatic origin yields a serial, which makes PC20 use the three-button
                    // cable dialog.
                    if (origem.Kind == UsbOriginKind.Automatic)
                        serialDoCabo = origem.Serial;
                    // A Clicked origin authorizes and binds the serial. An Automatic origin
                    // authorizes only if the cable is already bound to this peer; otherwise it
                    // falls to PC20 with the serial set.
                    if (origem.Kind == UsbOriginKind.Clicked)
                    {
                        Auditar($"autorizado {nome} ({deviceId}) pelo cabo, clique, serial {origem.Serial}");
                        Emitir(new ScreenEvent.UsbBound(origem.Serial, deviceId));
                    }
                    else if (_dep.CaboAutomaticoVinculado(s.Peer, origem.Serial))
                    {
                        Auditar($"autorizado {nome} ({deviceId}) pelo cabo, automático, serial {origem.Serial}");
                    }
                    else
                    {
                        Auditar($"cabo automático sem vínculo: serial {origem.Serial} não é de {nome} ({deviceId}) com abrir sozinho; pede PC20");
                        consentimentoNecessario = true;
                    }
                }
                else
                {
                    Auditar("loopback sem origem registrada " +
                            $"(porta {s.PortaLoopback?.ToString() ?? "-"}); pede PC20");
                    consentimentoNecessario = true;
                }
                // Even a cable that needs consent can skip it inside a resume window, taking the
                // mode approved then as cobre.
                if (consentimentoNecessario && RetomadaPermitida(
                        deviceId, agora, modo, out var aprovadoPeloCabo))
                {
                    Auditar("retomada sem PC20 pelo cabo");
                    cobre = aprovadoPeloCabo;
                    consentimentoNecessario = false;
                }
                break;
            default:
                // For example, a device approved for Mirror whose window is still open resumes in
                // either mode without the dialog.
                if (RetomadaPermitida(deviceId, agora, modo, out var aprovado))
                {
                    Auditar("retomada sem PC20");
                    cobre = aprovado;
                }
                else
                    consentimentoNecessario = true;
                break;
        }

        // Consent path: a recent refusal is answered at once, and otherwise the owner is asked.
        if (consentimentoNecessario)
        {
            // Quem foi recusado há pouco não pede de novo.
            bool bloqueado;
            using (_trava.EnterScope())
            {
                // The block counts only while now is before its end, and an expired entry is
                // removed.
                bloqueado = _bloqueados.TryGetValue(deviceId, out var ate) && agora < ate;
                if (!bloqueado)
                    _bloqueados.Remove(deviceId);
            }
            if (bloqueado)
            {
                Auditar($"recusado {nome} ({deviceId}): recusado há menos de 5 min");
                s.Recusar(ScreenByeCode.Declined, "recusado no PC");
                return;
            }
            var resposta = await PedirConsentimentoAsync(s, modo, serialDoCabo)
                .ConfigureAwait(false);
            // Null means the dialog was refused as busy or the session ended before an answer; the
            // session has already been dealt with.
            if (resposta is null)
                return;
            if (resposta.Resposta == ConsentAnswer.Decline)
            {
                RecusarPeloPc20(s, resposta, serialDoCabo);
                return;
            }
            GravarEscolhaDoCabo(s, resposta, serialDoCabo);
            // Recording _emPreparo lets FaseAtual show Preparing or Locked for a consented session
            // that is not yet active.
            using (_trava.EnterScope())
                _emPreparo = s;
            s.MarcarEstado(EstadoDaSessao.Autorizando);
        }
        // The approval is stored on every path that gets here, including invite and cable, and any
        // refusal block is lifted.
        using (_trava.EnterScope())
        {
            _aprovados[deviceId] = cobre;
            _bloqueados.Remove(deviceId);
        }
        if (s.EstaEncerrando)
            return;

        // Entregar: o host troca a sessão ativa (a anterior do mesmo aparelho é substituída).
        Sessao.Sessao? trocada;
        string? ocupante = null;
        using (_trava.EnterScope())
        {
            // A live active session of another device keeps the PC. A previous session of the same
            // device, or one already ending, is replaced.
            var anterior = _ativa;
            if (anterior is not null && !ReferenceEquals(anterior, s)
                && anterior.DeviceId != deviceId && !anterior.EstaEncerrando)
            {
                ocupante = anterior.Nome;
                trocada = null;
            }
            else
            {
                _ativa = s;
                if (ReferenceEquals(_emPreparo, s))
                    _emPreparo = null;
                // A null window marks the device as live; SessaoTerminou turns it into a dated
                // window when this session ends.
                CancelarFechamentoDaJanela(deviceId);
                _janelas[deviceId] = null;
                trocada = !ReferenceEquals(anterior, s) ? anterior : null;
            }
        }
        if (ocupante is not null)
        {
            RecusarOcupado(s, ocupante);
            return;
        }
        // Substituida leaves the resume window alone in SessaoTerminou, because this session has
        // just set it.
        trocada?.Encerrar(new MotivoDeFim.Substituida(), null);
        // False when the session ended while the PC was locked, so the screen is never acquired
        // for it.
        if (!await EsperarDesbloqueioAsync(s).ConfigureAwait(false))
            return;

        int sessaoId;
        using (_trava.EnterScope())
            sessaoId = ++_contadorDeSessoes;
        s.MarcarEstado(EstadoDaSessao.Preparando);
        s.EnviarEstado(ScreenStateName.PreparingDisplay,
            semOutroMonitor ? "extend-sem-outro-monitor: espelho" : null);
        TelaAberta aquecida;
        ScreenMode modo2;
        // The loop repeats only after a mirror PC20 that follows EspelhoPedeConsentimento; every
        // other exit returns or breaks.
        for (;;)
        {
            try
            {
                (aquecida, modo2) =
                    await AdquirirTelaAsync(s, h, modo, cobre == ScreenMode.Mirror)
                    .ConfigureAwait(false);
                break;
            }
            catch (EspelhoPedeConsentimento)
            {
                // O outro monitor não abriu e o consentimento era só para ele: pede o PC20 de espelho.
                Auditar($"{nome} ({deviceId}): o outro monitor sumiu e o consentimento era só dele; pede o PC20 de espelho");
                // From here on the session is treated as mirror, and both the approval and the
                // state sent to the tablet follow.
                modo = ScreenMode.Mirror;
                s.DefinirModo(modo);
                var respostaEspelho = await PedirConsentimentoAsync(s, modo, serialDoCabo)
                    .ConfigureAwait(false);
                if (respostaEspelho is null)
                    return;
                if (respostaEspelho.Resposta == ConsentAnswer.Decline)
                {
                    RecusarPeloPc20(s, respostaEspelho, serialDoCabo);
                    return;
                }
                GravarEscolhaDoCabo(s, respostaEspelho, serialDoCabo);
                cobre = ScreenMode.Mirror;
                using (_trava.EnterScope())
                    _aprovados[deviceId] = cobre;
                s.MarcarEstado(EstadoDaSessao.Preparando);
                s.EnviarEstado(ScreenStateName.PreparingDisplay, "extend-sem-outro-monitor: espelho");
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !s.EstaEncerrando)
            {
                s.Encerrar(new MotivoDeFim.FalhaNoPreparo(ex.Message),
                    new ScreenBye(ScreenByeCode.Internal, $"tela: {ex.Message}"));
                EmitirFase(new ScreenPhase.Failed(new ScreenFailure.Internal(ex.Message)));
                return;
            }
            catch (OperationCanceledException)
            {
                return; // o tablet foi embora enquanto a tela abria
            }
        }
        // A working extend ends the device's wish to extend, so later Mirror Hellos are no longer
        // upgraded.
        if (modo2 == ScreenMode.Extend)
            using (_trava.EnterScope())
                _querEstender.Remove(deviceId);
        // If transmission never starts, the screen is released with the session's courtesy period,
        // or with the drop period when the session gave none.
        if (!s.Transmitir(modo2, aquecida, sessaoId))
        {
            // Host desligou ou o tablet saiu antes de transmitir: solta a tela desta sessão.
            SoltarTela(s.Id, s.Motivo?.PrazoDaCortesia ?? MotivoDeFim.PrazoDeQueda);
        }
    }

    /// <summary>O nome de quem ocupa o PC: outra sessão ativa ou outro consentimento aberto; null se livre.</summary>
    private string? OcupadoPor(Sessao.Sessao s)
    {
        // A live active session of another device, or a dialog open for another session, makes the
        // PC busy; the same session or the same device does not.
        using (_trava.EnterScope())
        {
            var ativa = _ativa;
            if (ativa is not null && !ReferenceEquals(ativa, s)
                && ativa.DeviceId != s.DeviceId && !ativa.EstaEncerrando)
                return ativa.Nome;
            var pedido = _consentimento;
            if (pedido is not null && pedido.SessaoId != s.Id)
                return _sessoes.TryGetValue(pedido.SessaoId, out var outra) ? outra.Nome : "outro tablet";
            return null;
        }
    }

    /// <summary>
    /// The refused tablet gets a Busy BYE, and the UI gets a RefusedBusy event with both names.
    /// </summary>
    private void RecusarOcupado(Sessao.Sessao s, string ativo)
    {
        Auditar($"recusado {s.Nome} ({s.DeviceId}): ocupado com {ativo}");
        s.Recusar(ScreenByeCode.Busy, "ocupado: o PC já usa " + ativo + " como monitor");
        Emitir(new ScreenEvent.RefusedBusy(s.Nome, ativo));
    }

    /// <summary>Avisa, uma vez por aparelho, que o estender caiu no espelho.</summary>
    private void AvisarSemOutroMonitor(Sessao.Sessao s, string porque)
    {
        // Each fallback is audited and marks the wish to extend, but the Failed phase appears only
        // the first time for each device.
        Auditar($"{s.Nome} ({s.DeviceId}) pediu estender; {porque}: espelho, sem BYE");
        bool primeiro;
        using (_trava.EnterScope())
        {
            _querEstender.Add(s.DeviceId);
            primeiro = _avisadosSemOutroMonitor.Add(s.DeviceId);
        }
        if (primeiro)
            EmitirFase(new ScreenPhase.Failed(new ScreenFailure.ExtendUnavailable(s.DeviceId)));
    }

    /// <summary>Enquanto o PC está bloqueado a sessão espera aqui.</summary>
    private async Task<bool> EsperarDesbloqueioAsync(Sessao.Sessao s)
    {
        // Waits by polling every 250 ms on the session clock, cancelled by the session's end
        // token. The lock state is read again each time in case the lock event was missed.
        SincronizarBloqueio();
        if (!_toque.Bloqueado)
            return !s.EstaEncerrando;
        Auditar($"PC bloqueado: {s.Nome} espera o desbloqueio em mac-locked");
        s.EnviarEstado(ScreenStateName.MacLocked);
        PublicarFase();
        while (_toque.Bloqueado)
        {
            if (s.EstaEncerrando)
                return false;
            try { await Task.Delay(TimeSpan.FromMilliseconds(250), _dep.RelogioDaSessao, s.Encerrou).ConfigureAwait(false); }
            catch (OperationCanceledException) { return false; }
            SincronizarBloqueio();
        }
        return !s.EstaEncerrando;
    }

    /// <summary>
    /// Sends a synthetic lock or unlock event through AoMudarOPc whenever the PC's real state and
    /// the touch state disagree.
    /// </summary>
    private void SincronizarBloqueio()
    {
        var trancado = _dep.Ambiente.Bloqueado;
        if (trancado != _toque.Bloqueado)
            AoMudarOPc(trancado ? EventoDoPc.Bloqueou : EventoDoPc.Desbloqueou);
    }

    /// <summary>A janela de retomada dispensa o PC20; o consentimento do estender não cobre o espelho.</summary>
    private bool RetomadaPermitida(
        string deviceId, DateTimeOffset agora, ScreenMode modo, out ScreenMode aprovado)
    {
        // A resume needs both an approval and a window; a null window (live session) passes, and a
        // dated one must still be in the future.
        using (_trava.EnterScope())
        {
            if (!_aprovados.TryGetValue(deviceId, out aprovado) ||
                !_janelas.TryGetValue(deviceId, out var ate))
                return false;
            if (ate is { } fim && agora >= fim)
                return false;
            // For example, an Extend approval with an Extend request is true, and a Mirror request
            // with an Extend approval falls through to false after an audit.
            if (aprovado == ScreenMode.Mirror || modo == ScreenMode.Extend)
                return true;
        }
        Auditar($"retomada de {deviceId} em espelho com o consentimento do outro monitor: pede o PC20 de espelho");
        return false;
    }

    /// <summary>O "agora não" do cabo ignora o cabo até desligar; as outras recusas bloqueiam o aparelho por um tempo.</summary>
    private void RecusarPeloPc20(Sessao.Sessao s, RespostaDoCabo resposta, string? serialDoCabo)
    {
        // "Agora não" on a cable dialog ignores that cable until it is unplugged and blocks
        // nothing. Any other refusal blocks the device, for example from t until t plus 5 min.
        if (resposta.Escolha == EscolhaDoCabo.AgoraNao && serialDoCabo is { } serial)
        {
            Auditar($"{s.Nome} ({s.DeviceId}): agora não pelo cabo, serial {serial}; sem bloqueio, ignorado até desligar o cabo");
            try
            {
                // A cable that rejects the ignore request is only logged; the session is still
                // refused.
                _dep.Cabo.IgnorarAteDesligar(serial);
            }
            catch (Exception ex) { _registro.Registrar("aviso: o cabo não aceitou o agora não: " + ex.Message); }
        }
        else
            using (_trava.EnterScope())
                _bloqueados[s.DeviceId] = _dep.Relogio.GetUtcNow() + BloqueioAposRecusa;
        s.Recusar(ScreenByeCode.Declined, "recusado no PC");
    }

    /// <summary>O "sempre"/"só agora" do PC20 sobre o cabo.</summary>
    private void GravarEscolhaDoCabo(Sessao.Sessao s, RespostaDoCabo resposta, string? serialDoCabo)
    {
        // Only cable dialogs answered "Sempre" or "Só agora" bind the serial; "Sempre" also emits
        // UsbAutoLigado.
        if (serialDoCabo is null || resposta.Escolha == EscolhaDoCabo.AgoraNao)
            return;
        var sempre = resposta.Escolha == EscolhaDoCabo.Sempre;
        Auditar($"autorizado {s.Nome} ({s.DeviceId}) pelo cabo, {TextoDaEscolha(resposta.Escolha)}, serial {serialDoCabo}");
        Emitir(new ScreenEvent.UsbBound(serialDoCabo, s.DeviceId));
        if (sempre)
            Emitir(new ScreenEvent.UsbAutoLigado(s.DeviceId));
    }

    /// <summary>
    /// Every choice other than Sempre and AgoraNao is read as "só agora".
    /// </summary>
    private static string TextoDaEscolha(EscolhaDoCabo escolha) => escolha switch
    {
        EscolhaDoCabo.Sempre => "sempre neste tablet",
        EscolhaDoCabo.AgoraNao => "agora não",
        _ => "só agora",
    };

    /// <summary>Pergunta ao dono pela UI, com prazo; só um pedido aberto por vez.</summary>
    private async Task<RespostaDoCabo?> PedirConsentimentoAsync(
        Sessao.Sessao s, ScreenMode modo, string? serialDoCabo)
    {
        // The request token is linked to the session's end, so a tablet that leaves also cancels
        // the dialog.
        var cancelar = CancellationTokenSource.CreateLinkedTokenSource(s.Encerrou);
        var pedido = new PedidoDeConsentimento(s.DeviceId, s.Id, cancelar);
        var venceu = false;
        // The 60 s timer marks the request as expired and cancels it; the cancel can race with
        // disposal in the finally, so ObjectDisposedException is swallowed.
        var prazo = _dep.Relogio.CreateTimer(_ =>
        {
            venceu = true;
            try { cancelar.Cancel(); } catch (ObjectDisposedException) { }
        }, null, PrazoDoConsentimento, Timeout.InfiniteTimeSpan);
        try
        {
            // Only the first request takes the slot; a second session is refused as Busy and its
            // timer and token source are disposed at once.
            bool mandante;
            using (_trava.EnterScope())
            {
                mandante = _consentimento is null;
                if (mandante)
                    _consentimento = pedido;
            }
            if (!mandante)
            {
                prazo.Dispose();
                cancelar.Dispose();
                s.Recusar(ScreenByeCode.Busy, "outra janela de confirmação aberta no PC");
                return null;
            }
            var meio = s.Transporte == ScreenTransportKind.Usb ? "cabo" : "Wi-Fi";
            var extra = serialDoCabo is null ? string.Empty : ", três botões, serial " + serialDoCabo;
            Auditar($"PC20 {ScreenWireNames.Of(modo)} pedido por {s.Nome} ({s.DeviceId}) pelo {meio}{extra}");
            s.MarcarEstado(EstadoDaSessao.AguardandoConsentimento);
            s.EnviarEstado(ScreenStateName.AwaitingApproval);
            PublicarFase();
            var negado = new RespostaDoCabo(ConsentAnswer.Decline, EscolhaDoCabo.SoAgora);
            RespostaDoCabo resposta;
            try
            {
                // With no cable serial the two-button dialog is used and its answer is wrapped as
                // "só agora". WaitAsync stops the wait on cancellation even if the UI ignores the
                // token.
                resposta = serialDoCabo is null
                    ? new RespostaDoCabo(
                        await _dep.Ui.AskConsentAsync(
                            new PeerInfo(s.DeviceId, s.Nome, s.Transporte), modo, cancelar.Token)
                            .WaitAsync(cancelar.Token).ConfigureAwait(false),
                        EscolhaDoCabo.SoAgora)
                    : await _dep.Ui.AskCableConsentAsync(
                        new PeerInfo(s.DeviceId, s.Nome, s.Transporte),
                        modo, serialDoCabo, cancelar.Token)
                        .WaitAsync(cancelar.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Timeout, session end and a UI failure all count as a decline with "só agora".
                resposta = negado;
            }
            catch (Exception ex)
            {
                _registro.Registrar("PC20 falhou: " + ex.Message);
                resposta = negado;
            }
            finally
            {
                // The slot is cleared only if it still holds this request, since
                // CancelarConsentimento may already have cleared it.
                using (_trava.EnterScope())
                {
                    if (ReferenceEquals(_consentimento, pedido))
                        _consentimento = null;
                }
                cancelar.Dispose();
            }
            // If the session ended while the dialog was open, the answer is dropped and null is
            // returned.
            if (s.EstaEncerrando)
            {
                Auditar($"PC20 de {s.Nome} ({s.DeviceId}) cancelado: a conexão caiu antes da resposta");
                PublicarFase();
                return null;
            }
            if (venceu)
                Auditar($"PC20 de {s.Nome} ({s.DeviceId}) sem resposta em 60 s");
            Auditar($"PC20 {ScreenWireNames.Of(modo)} de {s.Nome} ({s.DeviceId}) pelo {meio}: " +
                    (resposta.Resposta == ConsentAnswer.Allow ? "permitido" : "recusado") +
                    (serialDoCabo is null ? string.Empty : " (" + TextoDaEscolha(resposta.Escolha) + ")"));
            return resposta;
        }
        finally
        {
            // Runs on every exit, including the busy refusal that already disposed the timer.
            prazo?.Dispose();
        }
    }

    /// <summary>Fecha o diálogo da sessão que o tablet largou; o consentimento de outra sessão nunca é fechado aqui.</summary>
    private void CancelarConsentimento(int sessaoId)
    {
        // Only the dialog of this session is taken out and cancelled, so another session's dialog
        // stays open.
        PedidoDeConsentimento? cancelar;
        using (_trava.EnterScope())
        {
            cancelar = _consentimento?.SessaoId == sessaoId ? _consentimento : null;
            if (cancelar is not null)
                _consentimento = null;
        }
        if (cancelar is null)
            return;
        try { cancelar.Cancelar.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    /// <summary>O ajuste opcional antes de estender; uma falha dele só vira aviso.</summary>
    private async Task AntesDeEstenderAsync(Sessao.Sessao s, MonitorSpec spec)
    {
        // Runs only when the dependency is set. A MonitorVirtualNaoPrendeu failure, or a
        // cancellation while the session ends, still propagates to AdquirirTelaAsync; any other
        // failure is only logged.
        if (_dep.AntesDeEstender is not { } antes)
            return;
        try { await antes(s.Peer, spec, s.Encerrou).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not MonitorVirtualNaoPrendeu
                                   && (ex is not OperationCanceledException || !s.EstaEncerrando))
        {
            _registro.Registrar("aviso: o ajuste do monitor antes do estender falhou: " + ex.Message);
        }
    }

    /// <summary>
    /// Abre a tela do pedido: reata a que já está no ar com a mesma chave, ou fecha a anterior e abre uma nova.
    /// </summary>
    private async Task<(TelaAberta Aquecida, ScreenMode Modo)> AdquirirTelaAsync(
        Sessao.Sessao s, ScreenHelloPayload h, ScreenMode modo, bool podeEspelhar)
    {
        // Acquisitions run one at a time on the same semaphore as SemSessaoAsync, and the wait
        // ends if the session ends.
        await _trilhoDaTela.WaitAsync(s.Encerrou).ConfigureAwait(false);
        try
        {
            IVirtualMonitor? monitor = null;
            // The Hello's size is passed through the video factory, which may adjust it before it
            // is used for both the monitor and the stream.
            var (largura, altura) = ContasDoPedido.TamanhoDoFluxo(h);
            (largura, altura) = _dep.Video.TamanhoDoFluxo(largura, altura);
            var fps = ContasDoPedido.Fps(h, _config.Fps);
            if (modo == ScreenMode.Extend)
            {
                try
                {
                    ScreenPlacement posicao;
                    // A device with no saved placement is placed to the right.
                    using (_trava.EnterScope())
                        posicao = _posicoes.GetValueOrDefault(s.DeviceId, ScreenPlacement.Right);
                    // Both limits are null unless the tablet sends both sizes. For 250 x 170 mm,
                    // larguraMm is 250 and alturaMm is 170.
                    int? larguraMm = h.WidthMm is { } lm && h.HeightMm is { } am
                        ? Math.Max(lm, am) : null;
                    int? alturaMm = h.WidthMm is { } ln && h.HeightMm is { } an
                        ? Math.Min(ln, an) : null;
                    // The monitor offers the requested frame rate and 30.
                    var especificacao = new MonitorSpec(
                        s.DeviceId, h.Model, largura, altura, [fps, 30],
                        larguraMm, alturaMm, posicao);
                    await AntesDeEstenderAsync(s, especificacao).ConfigureAwait(false);
                    monitor = await _dep.OutrosMonitores.CreateAsync(especificacao, s.Encerrou)
                        .ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    AvisarSemOutroMonitor(s, "o outro monitor não abriu (" + ex.Message + ")");
                    if (!podeEspelhar)
                        throw new EspelhoPedeConsentimento();
                    modo = ScreenMode.Mirror;
                }
            }
            // Sem virtual (espelho, ou o driver falhou): a captura da tela principal.
            var alvo = monitor is not null
                ? new AlvoDeCaptura(monitor.GdiName, monitor.Bounds)
                : _dep.Ambiente.TelaPrincipal();
            // Two screens are reusable only when every part of this key matches: device, mode,
            // display name, bounds, size and fps.
            var chave = new ChaveDaTela(s.DeviceId, modo, alvo.GdiName, alvo.Bounds,
                largura, altura, fps);
            TelaAberta? antiga = null;
            TelaAberta? reatada = null;
            using (_trava.EnterScope())
            {
                var vigente = _tela;
                // A screen is reattached only if it is open, alive, matches the key, and has no
                // owner or an owner that is leaving. Any other screen is detached to be closed.
                if (vigente is { Fechada: false, Morta: false } && vigente.Chave == chave
                    && (_telaDono is null || DonoEncerrando()))
                {
                    reatada = vigente;
                    _telaDono = s.Id;
                }
                else
                {
                    antiga = _tela;
                    _tela = null;
                    _telaDono = null;
                }
                // Courtesy ends on both branches, since the screen now either has a new owner or
                // is being replaced.
                _cortesiaAte = null;
                _timerCortesia?.Dispose();
                _timerCortesia = null;
            }
            if (reatada is not null)
            {
                // A newly created monitor that is not the reattached one's is released.
                if (monitor is not null && monitor != reatada.Monitor)
                    await monitor.DisposeAsync().ConfigureAwait(false);
                return (reatada, modo);
            }
            // The old screen is closed outside the lock; its monitor is kept if it is the one just
            // created.
            if (antiga is not null)
                await FecharTelaAsync(antiga, monitor).ConfigureAwait(false);
            var pedido = new PedidoDeVideo(s.DeviceId, modo, alvo, largura, altura, fps,
                ContasDoPedido.BitrateKbps(largura, altura, fps),
                ContasDoPedido.Encaixe(largura, altura, alvo.Bounds.Width, alvo.Bounds.Height));
            IVideoDaTela video;
            try
            {
                // If the video fails to open, the new monitor is disposed before the error goes on
                // to DecidirAsync.
                video = await _dep.Video.AbrirAsync(pedido, s.Encerrou).ConfigureAwait(false);
            }
            catch
            {
                if (monitor is not null)
                    await monitor.DisposeAsync().ConfigureAwait(false);
                throw;
            }
            var nova = new TelaAberta(chave, pedido, video, monitor);
            // A capture that dies on its own is handled by AoMorrerATela.
            nova.Morreu += () => AoMorrerATela(nova);
            using (_trava.EnterScope())
            {
                _tela = nova;
                _telaDono = s.Id;
            }
            return (nova, modo);
        }
        finally
        {
            _trilhoDaTela.Release();
        }
    }

    /// <summary>A dona da tela já saiu ou está saindo (chamar sob a trava).</summary>
    private bool DonoEncerrando()
    {
        // Called under the lock. A registered owner that is not ending returns false; an owner id
        // no longer in _sessoes counts as leaving.
        if (_telaDono is { } dono)
            return !_sessoes.TryGetValue(dono, out var sessao) || sessao.EstaEncerrando;
        return false;
    }

    /// <summary>Solta a tela da sessão: sem prazo fecha já; com prazo a cortesia segura o monitor até o relógio vencer.</summary>
    private void SoltarTela(int sessaoId, TimeSpan? prazo)
    {
        // Only the owning session can release the screen. A null period closes it now, and a
        // period keeps it open without an owner until a timer fires.
        TelaAberta? fechar = null;
        TelaAberta? emCortesia = null;
        using (_trava.EnterScope())
        {
            if (_tela is null || _telaDono != sessaoId)
                return;
            if (prazo is null)
            {
                fechar = _tela;
                _tela = null;
                _telaDono = null;
            }
            else
            {
                emCortesia = _tela;
                _telaDono = null;
                _cortesiaAte = _dep.Relogio.GetUtcNow() + prazo.Value;
                // The pause period reports Paused and any other period reports Dropped.
                _motivoDaCortesia = prazo.Value == MotivoDeFim.PrazoDePausa
                    ? ScreenPauseReason.Paused
                    : ScreenPauseReason.Dropped;
                _timerCortesia?.Dispose();
                var tela = emCortesia;
                // The timer captures this screen, so ExpirarCortesia can tell whether it is still
                // the current one.
                _timerCortesia = _dep.Relogio.CreateTimer(
                    _ => ExpirarCortesia(tela), null, prazo.Value, Timeout.InfiniteTimeSpan);
            }
        }
        if (fechar is not null)
            _ = Task.Run(() => FecharTelaAsync(fechar));
        if (emCortesia is not null)
        {
            _registro.Registrar($"tela em cortesia por {prazo!.Value.TotalSeconds:0} s");
            var monitor = emCortesia.Monitor;
            if (monitor is not null)
                _ = Seguro(monitor.LingerAsync(prazo.Value), "cortesia do monitor");
        }
    }

    /// <summary>Fim do prazo da cortesia: solta a tela só se ainda for a mesma e ninguém a reatou.</summary>
    private void ExpirarCortesia(TelaAberta tela)
    {
        // The screen is released only if it is still current and still has no owner; a reattached
        // screen is left alone.
        using (_trava.EnterScope())
        {
            if (!ReferenceEquals(_tela, tela) || _telaDono is not null)
                return;
            _tela = null;
            _cortesiaAte = null;
            _timerCortesia?.Dispose();
            _timerCortesia = null;
        }
        _registro.Registrar("cortesia vencida: tela solta");
        _ = Task.Run(() => FecharTelaAsync(tela));
        PublicarFase();
    }

    /// <summary>Fecha já a tela sem dona (ou de dona que está saindo).</summary>
    private void RemoverAgora()
    {
        // Does nothing while a live session owns the screen; otherwise it drops the screen and the
        // courtesy at once and publishes the phase.
        TelaAberta tela;
        using (_trava.EnterScope())
        {
            if (_tela is null || (_telaDono is not null && !DonoEncerrando()))
                return;
            tela = _tela;
            _tela = null;
            _telaDono = null;
            _cortesiaAte = null;
            _timerCortesia?.Dispose();
            _timerCortesia = null;
        }
        _ = Task.Run(() => FecharTelaAsync(tela));
        PublicarFase();
    }

    /// <summary>
    /// A screen that dies while owned is left to its session here; only a screen in courtesy is
    /// dropped.
    /// </summary>
    private void AoMorrerATela(TelaAberta tela)
    {
        using (_trava.EnterScope())
        {
            if (!ReferenceEquals(_tela, tela) || _telaDono is not null)
                return;
            _tela = null;
            _cortesiaAte = null;
            _timerCortesia?.Dispose();
            _timerCortesia = null;
        }
        _registro.Registrar("a captura da tela em cortesia parou: tela solta");
        _ = Task.Run(() => FecharTelaAsync(tela));
        PublicarFase();
    }

    /// <summary>Fecha a tela; o monitor poupado fica para a tela nova e só o vídeo sai.</summary>
    private async Task FecharTelaAsync(TelaAberta tela, IVirtualMonitor? poupar = null)
    {
        // When the old screen's monitor is being reused, only the video is disposed; otherwise the
        // whole screen closes.
        try
        {
            if (poupar is not null && tela.Monitor == poupar)
                await tela.Video.DisposeAsync().ConfigureAwait(false);
            else
                await tela.FecharAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _registro.Registrar("aviso: soltar a tela falhou: " + ex.Message);
        }
        // Closing the screen may be the last thing keeping the host busy.
        AvisarSeLivre();
    }

    /// <summary>Há tela aberta, consentimento aberto ou sessão viva.</summary>
    public bool Ocupado
    {
        // Reads the busy state under the lock for outside callers.
        get { using (_trava.EnterScope()) return OcupadoSobATrava(); }
    }

    /// <summary>
    /// Busy means an open screen, including one in courtesy, an open dialog, or any session not yet
    /// ending.
    /// </summary>
    private bool OcupadoSobATrava() =>
        _tela is not null
        || _consentimento is not null
        || _sessoes.Values.Any(s => !s.EstaEncerrando);

    /// <summary>O host passou de ocupado para livre.</summary>
    public event Action? Livre;

    /// <summary>
    /// Never raised after shutdown. It fires on every call that finds the host free, and a failing
    /// subscriber is logged.
    /// </summary>
    private void AvisarSeLivre()
    {
        using (_trava.EnterScope())
            if (_desligado || OcupadoSobATrava())
                return;
        try { Livre?.Invoke(); }
        catch (Exception ex) { _registro.Registrar("aviso: assinante do Livre falhou: " + ex.Message); }
    }

    /// <summary>Executa a ação no trilho da tela só se o host estiver livre.</summary>
    public async Task<bool> SemSessaoAsync(
        Func<CancellationToken, Task> acao, CancellationToken ct)
    {
        // Holds the screen semaphore for the whole action, so no acquisition can start in between;
        // the busy check runs after the wait.
        await _trilhoDaTela.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (Ocupado)
                return false;
            await acao(ct).ConfigureAwait(false);
            return true;
        }
        finally
        {
            _trilhoDaTela.Release();
        }
    }

    /// <summary>A janela de retomada mais distante em aberto.</summary>
    public DateTimeOffset? RetomadaAte
    {
        get
        {
            // Null windows of live sessions are ignored. For example, windows ending in 2 and 4
            // minutes give the 4 minute one.
            var agora = _dep.Relogio.GetUtcNow();
            DateTimeOffset? maior = null;
            using (_trava.EnterScope())
                foreach (var janela in _janelas.Values)
                    if (janela is { } ate && ate > agora)
                        maior = maior is { } m && m > ate ? m : ate;
            return maior;
        }
    }

    /// <summary>
    /// Awaits a background task that nothing else awaits, logging its failure under the given
    /// label.
    /// </summary>
    private async Task Seguro(Task t, string oque)
    {
        try { await t.ConfigureAwait(false); }
        catch (Exception ex) { _registro.Registrar("aviso: " + oque + " falhou: " + ex.Message); }
    }

    /// <summary>Sessão terminada: solta a tela, abre ou fecha a janela de retomada e publica o resumo.</summary>
    private void SessaoTerminou(
        Sessao.Sessao s, MotivoDeFim m, ScreenSessionSummary? resumo)
    {
        // The session's dialog is closed first, so a tablet that left is not left with an open
        // PC20.
        CancelarConsentimento(s.Id);
        var agora = _dep.Relogio.GetUtcNow();
        bool foiAtiva;
        using (_trava.EnterScope())
        {
            _sessoes.Remove(s.Id);
            if (ReferenceEquals(_emPreparo, s))
                _emPreparo = null;
            foiAtiva = ReferenceEquals(_ativa, s);
            if (foiAtiva)
                _ativa = null;
        }
        // The period comes from the reason the session ended, and null closes the screen now.
        var prazo = m.PrazoDaCortesia;
        SoltarTela(s.Id, prazo);
        if (foiAtiva)
        {
            // Only an active, authorized session changes its device's window. Substituida leaves
            // it as is, while a normal BYE, a disconnect or shutdown removes it.
            if (s.Autorizada)
                using (_trava.EnterScope())
                {
                    CancelarFechamentoDaJanela(s.DeviceId);
                    if (m is not MotivoDeFim.Substituida)
                    {
                        var semRetomada = m is MotivoDeFim.ByeRecebido { Codigo: (byte)ScreenByeCode.Normal }
                            or MotivoDeFim.Desconectada or MotivoDeFim.Encerramento;
                        if (semRetomada)
                            _janelas.Remove(s.DeviceId);
                        else
                        {
                            // Any other end opens a window. For example, a drop with no period
                            // gives now plus PrazoDeQueda, with a timer to close it.
                            var espera = prazo ?? MotivoDeFim.PrazoDeQueda;
                            _janelas[s.DeviceId] = agora + espera;
                            AgendarFechamentoDaJanela(s.DeviceId, espera);
                        }
                    }
                }
            using (_trava.EnterScope())
                _ultimaInfo = s.Info;
        }
        if (resumo is not null)
        {
            // A session with a summary writes it to the summary log and raises it as an event.
            _registro.RegistrarResumo(LinhaDoResumo.De(resumo));
            Emitir(new ScreenEvent.Summary(resumo));
        }
        PublicarFase();
        AvisarSeLivre();
    }

    /// <summary>
    /// Callers hold the lock; any earlier timer for the device is disposed, so each device has at
    /// most one.
    /// </summary>
    private void AgendarFechamentoDaJanela(string deviceId, TimeSpan prazo)
    {
        CancelarFechamentoDaJanela(deviceId);
        _janelasAgendadas[deviceId] = _dep.Relogio.CreateTimer(
            _ => FecharJanela(deviceId), null, prazo, Timeout.InfiniteTimeSpan);
    }

    private void CancelarFechamentoDaJanela(string deviceId)
    {
        if (_janelasAgendadas.Remove(deviceId, out var trabalho))
            trabalho.Dispose();
    }

    /// <summary>Fecha a janela de retomada vencida.</summary>
    private void FecharJanela(string deviceId)
    {
        // Runs on the timer. The window is checked again because it may have been set to null by a
        // new session or moved since the timer was scheduled.
        using var _ = _trava.EnterScope();
        if (!_janelas.TryGetValue(deviceId, out var ate) || ate is null || _dep.Relogio.GetUtcNow() < ate.Value)
            return;
        _janelas.Remove(deviceId);
        CancelarFechamentoDaJanela(deviceId);
    }

    /// <summary>A fase única do host na visão da interface.</summary>
    private ScreenPhase FaseAtual()
    {
        // Phase priority: a live active session, then an open dialog, then a consented session in
        // preparation, then a screen in courtesy, then Idle.
        Sessao.Sessao? ativa, consentimento, emPreparo;
        ScreenSessionInfo? ultimaInfo;
        ScreenPauseReason motivo;
        DateTimeOffset? segurando;
        ChaveDaTela? chave;
        using (_trava.EnterScope())
        {
            ativa = _ativa;
            emPreparo = _emPreparo;
            consentimento = _consentimento is { } pedido
                && _sessoes.TryGetValue(pedido.SessaoId, out var dono) ? dono : null;
            ultimaInfo = _ultimaInfo;
            motivo = _motivoDaCortesia;
            segurando = _tela is not null && _telaDono is null ? _cortesiaAte : null;
            chave = _tela?.Chave;
        }
        if (ativa is { EstaEncerrando: false } s)
        {
            // A streaming session counts as locked while the PC is locked or the session is in the
            // secure area.
            var travado = _toque.Bloqueado || s.NaAreaSegura;
            return s.Estado switch
            {
                EstadoDaSessao.Transmitindo when !travado => new ScreenPhase.Streaming(s.Info),
                EstadoDaSessao.Transmitindo => new ScreenPhase.Locked(s.Info),
                EstadoDaSessao.AguardandoConsentimento =>
                    new ScreenPhase.AwaitingConsent(s.Info),
                EstadoDaSessao.Autorizando when _toque.Bloqueado => new ScreenPhase.Locked(s.Info),
                _ => new ScreenPhase.Preparing(s.Info),
            };
        }
        if (consentimento is { EstaEncerrando: false })
            return new ScreenPhase.AwaitingConsent(consentimento.Info);
        if (emPreparo is { EstaEncerrando: false })
            return _toque.Bloqueado
                ? new ScreenPhase.Locked(emPreparo.Info)
                : new ScreenPhase.Preparing(emPreparo.Info);
        // Without the last session's info, the Paused phase is labelled with the device id as its
        // name and Wi-Fi as its transport.
        if (segurando is { } ate && chave is not null)
            return new ScreenPhase.Paused(
                ultimaInfo ?? new ScreenSessionInfo(chave.DeviceId, chave.DeviceId,
                    ScreenTransportKind.Wifi, chave.Modo),
                ate, motivo);
        return new ScreenPhase.Idle();
    }

    private void PublicarFase()
    {
        EmitirFase(FaseAtual());
    }

    /// <summary>Só vai à interface quando o valor muda, com a trava solta.</summary>
    private void EmitirFase(ScreenPhase fase)
    {
        // Equality is checked and stored under the lock, so two threads cannot send the same phase
        // twice; the UI and the event are called after leaving it.
        using (_trava.EnterScope())
        {
            if (Equals(_ultimaFase, fase))
                return;
            _ultimaFase = fase;
        }
        try { _dep.Ui.Publish(fase); }
        catch (Exception ex) { _registro.Registrar("aviso: a UI recusou a fase: " + ex.Message); }
        Emitir(new ScreenEvent.Phase(fase));
    }

    /// <summary>Última fase publicada; sem publicação, Idle.</summary>
    public ScreenPhase Fase
    {
        // Before any phase is published, this reports Idle.
        get { using (_trava.EnterScope()) return _ultimaFase ?? new ScreenPhase.Idle(); }
    }

    /// <summary>O PC mudou por fora: bloqueio, console ou tela apagada.</summary>
    private void AoMudarOPc(EventoDoPc e)
    {
        // The active session is read once under the lock; the changes below are applied outside
        // it.
        Sessao.Sessao? ativa;
        using (_trava.EnterScope())
            ativa = _ativa;
        switch (e)
        {
            case EventoDoPc.Bloqueou:
                _toque.Bloqueado = true;
                // Locking releases every injected input, so nothing stays pressed while the PC is
                // locked.
                _dep.Injetor.ReleaseAll();
                ativa?.AtualizarEstado();
                PublicarFase();
                break;
            case EventoDoPc.Desbloqueou:
                _toque.Bloqueado = false;
                ativa?.AtualizarEstado();
                PublicarFase();
                break;
            case EventoDoPc.PerdeuConsole:
                // Leaving the console ends the session with a pause reason, which gives the
                // courtesy its pause period.
                ativa?.Encerrar(new MotivoDeFim.PausaDoPc(),
                    new ScreenBye(ScreenByeCode.Paused, "o PC saiu da console"));
                break;
            case EventoDoPc.TelaApagou:
                _toque.TelaApagada = true;
                ativa?.AtualizarEstado();
                break;
            case EventoDoPc.TelaAcendeu:
                _toque.TelaApagada = false;
                ativa?.AtualizarEstado();
                break;
            case EventoDoPc.VoltouConsole:
                break;
        }
    }

    /// <summary>Acorda a tela do PC no toque, no máximo uma vez por segundo.</summary>
    private void AcordarTela()
    {
        // For example, touches at 0.0 s, 0.4 s and 1.2 s wake the screen at 0.0 s and at 1.2 s
        // only.
        var agora = _dep.Relogio.GetUtcNow();
        using (_trava.EnterScope())
        {
            if (_ultimoAcordar is { } antes && agora - antes < TimeSpan.FromSeconds(1))
                return;
            _ultimoAcordar = agora;
        }
        _registro.Registrar("toque com a tela do PC apagada: acordando a tela");
        _dep.Ambiente.AcordarTela();
    }

    /// <summary>Troca de modo pelo dono: a sessão no ar em outro modo recebe o BYE de reconexão.</summary>
    public void SetMode(string deviceId, ScreenMode m)
    {
        // The saved mode is the requested one, not the effective one. Choosing Mirror turns any
        // approval into Mirror, so a later mirror resume passes RetomadaPermitida without a new
        // PC20.
        Sessao.Sessao? emSessao;
        var modoEfetivo = ModoEfetivo(m);
        using (_trava.EnterScope())
        {
            _modos[deviceId] = m;
            _querEstender.Remove(deviceId);
            if (m == ScreenMode.Mirror && _aprovados.ContainsKey(deviceId))
                _aprovados[deviceId] = ScreenMode.Mirror;
            // Only the authorized, live active session of this device is reconnected, and only
            // when its mode differs from the new effective mode.
            emSessao = _ativa is { DeviceId: var d } t && d == deviceId && !t.EstaEncerrando
                       && t.Autorizada && t.Modo != modoEfetivo ? t : null;
        }
        if (emSessao is null)
            return;
        Auditar($"modo de {deviceId} mudou para {ScreenWireNames.Of(modoEfetivo)} com a sessão no ar: BYE 13");
        emSessao.Encerrar(new MotivoDeFim.Reconectar(), new ScreenBye(ScreenByeCode.Reconnect,
            "modo mudou para " + ScreenWireNames.Of(modoEfetivo)));
        // A change to mirror drops the screen at once instead of keeping it in courtesy.
        if (modoEfetivo == ScreenMode.Mirror)
            RemoverAgora();
    }

    /// <summary>Encerra a sessão no ar do aparelho com o BYE de reconexão e solta a tela.</summary>
    public void Reconnect(string deviceId, string motivo)
    {
        // Does nothing unless this device's authorized session is active and live; otherwise it
        // sends a reconnect BYE and drops the screen.
        Sessao.Sessao? emSessao;
        using (_trava.EnterScope())
            emSessao = _ativa is { DeviceId: var d } t && d == deviceId
                       && !t.EstaEncerrando && t.Autorizada ? t : null;
        if (emSessao is null)
            return;
        Auditar(deviceId + ": " + motivo + " com a sessão no ar: BYE 13");
        emSessao.Encerrar(new MotivoDeFim.Reconectar(),
            new ScreenBye(ScreenByeCode.Reconnect, motivo));
        RemoverAgora();
    }

    /// <summary>Os monitores do PC mudaram: o espelho que queria estender passa a estender, e uma troca da tela principal reconecta.</summary>
    public void AoMudarAsSaidas(string? outroMonitor = null)
    {
        // Acts only for a live, authorized active session that owns a mirror screen.
        Sessao.Sessao? ativa;
        TelaAberta? emUso;
        bool escolheuEstender, noModoEspelho;
        using (_trava.EnterScope())
        {
            ativa = _ativa;
            if (ativa is not { EstaEncerrando: false, Autorizada: true })
                return;
            emUso = _telaDono == ativa.Id ? _tela : null;
            escolheuEstender = _querEstender.Contains(ativa.DeviceId);
            noModoEspelho = _modos.TryGetValue(ativa.DeviceId, out var modoSalvo)
                            && modoSalvo == ScreenMode.Mirror;
        }
        if (emUso is null || emUso.Chave.Modo != ScreenMode.Mirror)
            return;
        var modoPedido = _dep.ModoEscolhido?.Invoke(ativa.DeviceId)
                         ?? (noModoEspelho ? ScreenMode.Mirror : (ScreenMode?)null);
        var donoQuerEspelho = modoPedido == ScreenMode.Mirror;
        // Extends when the device wanted it, the owner has not chosen mirror, and the driver now
        // allows extend.
        if (escolheuEstender && !donoQuerEspelho && ModoEfetivo(ScreenMode.Extend) == ScreenMode.Extend)
        {
            Reconnect(ativa.DeviceId, outroMonitor is { } nome
                ? TextosDoMonitor.MonitorLigado(nome).Pt
                : "apareceu outro monitor no PC: o tablet passa a estender");
            return;
        }
        // Otherwise a mirror of the primary display reconnects when the primary's name, compared
        // without case, or its bounds change.
        var telaPrincipal = _dep.Ambiente.TelaPrincipal();
        if (!string.Equals(telaPrincipal.GdiName, emUso.Chave.GdiName, StringComparison.OrdinalIgnoreCase)
            || telaPrincipal.Bounds != emUso.Chave.Bounds)
            Reconnect(ativa.DeviceId,
                $"a tela principal do PC mudou ({emUso.Chave.GdiName} {Ret(emUso.Chave.Bounds)} para {telaPrincipal.GdiName} {Ret(telaPrincipal.Bounds)})");
    }

    /// <summary>
    /// For example, 1920 by 1080 at 0,0 reads "1920x1080+0+0".
    /// </summary>
    private static string Ret(PixelRect r) => $"{r.Width}x{r.Height}+{r.X}+{r.Y}";

    /// <summary>
    /// Takes effect at the next screen acquisition; a running extend is not moved.
    /// </summary>
    public void SetPlacement(string deviceId, ScreenPlacement p)
    {
        using (_trava.EnterScope())
            _posicoes[deviceId] = p;
    }

    /// <summary>
    /// Turning touch off releases every injected input at once, and the active session is told to
    /// update its state.
    /// </summary>
    public void SetTouchEnabled(bool ligado)
    {
        _toque.Ligado = ligado;
        if (!ligado) _dep.Injetor.ReleaseAll();
        Sessao.Sessao? ativa;
        using (_trava.EnterScope())
            ativa = _ativa;
        ativa?.AtualizarEstado();
    }

    // ----- ações de desconectar e esquecer -----

    public void Disconnect()
    {
        // Clears every resume window first, so the sessions ended here cannot resume without PC20;
        // Desconectada also keeps SessaoTerminou from opening new ones.
        List<Sessao.Sessao> v;
        using (_trava.EnterScope())
        {
            foreach (var trabalho in _janelasAgendadas.Values)
                trabalho.Dispose();
            _janelasAgendadas.Clear();
            _janelas.Clear();
            v = [.. _sessoes.Values];
        }
        Auditar("desconectar o monitor");
        foreach (var s in v)
            s.Encerrar(new MotivoDeFim.Desconectada(),
                new ScreenBye(ScreenByeCode.Normal, "desconectado no PC"));
        RemoverAgora();
    }

    /// <summary>
    /// Forgets everything the host kept about the device, cancels its open dialog, ends its
    /// sessions, and drops the screen if the screen is this device's.
    /// </summary>
    public void Revoke(string deviceId)
    {
        List<Sessao.Sessao> guardados;
        int? pendente;
        bool eraDele;
        using (_trava.EnterScope())
        {
            _aprovados.Remove(deviceId);
            CancelarFechamentoDaJanela(deviceId);
            _janelas.Remove(deviceId);
            _bloqueados.Remove(deviceId);
            _modos.Remove(deviceId);
            _posicoes.Remove(deviceId);
            _querEstender.Remove(deviceId);
            _avisadosSemOutroMonitor.Remove(deviceId);
            pendente = _consentimento?.DeviceId == deviceId ? _consentimento.SessaoId : null;
            if (_ultimaInfo?.DeviceId == deviceId)
                _ultimaInfo = null;
            guardados = [.. _sessoes.Values.Where(s => s.DeviceId == deviceId)];
        }
        Auditar("aparelho " + deviceId + " esquecido: sessões do monitor encerradas");
        if (pendente is { } id)
            CancelarConsentimento(id);
        foreach (var s in guardados)
            s.Encerrar(new MotivoDeFim.Desconectada(), new ScreenBye(ScreenByeCode.Normal, "aparelho esquecido no PC"));
        using (_trava.EnterScope())
            eraDele = _tela?.Chave.DeviceId == deviceId;
        if (eraDele)
            RemoverAgora();
        PublicarFase();
    }

    /// <summary>
    /// Renames the device's sessions and the last info, and audits and publishes only if some name
    /// actually changed.
    /// </summary>
    public void Rename(string deviceId, string displayName)
    {
        List<Sessao.Sessao> aDoMesmo;
        bool tambemAInfo;
        using (_trava.EnterScope())
        {
            aDoMesmo = [.. _sessoes.Values.Where(s => s.DeviceId == deviceId)];
            var info = _ultimaInfo;
            tambemAInfo = info is not null && info.DeviceId == deviceId
                          && info.DisplayName != displayName;
            if (tambemAInfo)
                _ultimaInfo = info! with { DisplayName = displayName };
        }
        var mudou = tambemAInfo;
        foreach (var s in aDoMesmo)
            mudou |= s.Renomear(displayName);
        if (!mudou)
            return;
        Auditar("aparelho " + deviceId + " agora se chama " + displayName);
        PublicarFase();
    }

    /// <summary>Fecha as janelas de retomada em aberto; sem sessão ativa a tela também sai.</summary>
    public void BringWindowsBack()
    {
        // Removes only dated windows; the null windows of live sessions stay, though all closing
        // timers are disposed.
        bool temAtiva;
        using (_trava.EnterScope())
        {
            foreach (var trabalho in _janelasAgendadas.Values)
                trabalho.Dispose();
            _janelasAgendadas.Clear();
            foreach (var deviceId in _janelas.Where(p => p.Value is not null).Select(p => p.Key).ToList())
                _janelas.Remove(deviceId);
            temAtiva = _ativa is not null;
        }
        if (!temAtiva)
            RemoverAgora();
    }

    /// <summary>As retomadas que valem depois da saída do processo.</summary>
    public IReadOnlyDictionary<string, DateTimeOffset> QuitResumeGrants()
    {
        // A dated window in the future keeps its end; a live authorized session gets now plus
        // PrazoDePausa; devices without an approval are skipped.
        var agora = _dep.Relogio.GetUtcNow();
        var saida = new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal);
        using (_trava.EnterScope())
            foreach (var (deviceId, ate) in _janelas)
                if (_aprovados.TryGetValue(deviceId, out var aprovado))
                {
                    var chaveBruta = RetomadasPersistidas.Chave(deviceId, aprovado);
                    if (ate is not { } fim)
                    {
                        if (_ativa is { } ativa && ativa.DeviceId == deviceId
                            && ativa.Autorizada && !ativa.EstaEncerrando)
                            saida[chaveBruta] = agora + MotivoDeFim.PrazoDePausa;
                    }
                    else if (fim > agora)
                        saida[chaveBruta] = fim;
                }
        return saida;
    }

    /// <summary>Desligar melhor esforço: grava as retomadas, encerra as sessões e solta a tela por último.</summary>
    public async Task ShutdownAsync()
    {
        {
            // Returns at once after a completed shutdown; the flag is set only after the grants
            // are saved.
            using var _ = _trava.EnterScope();
            if (_desligado)
                return;
        }
        // The grants are computed before the windows are cleared below.
        var concedidas = QuitResumeGrants();
        if (_config.ArquivoDeRetomadas is { } arquivo)
            RetomadasPersistidas.Gravar(arquivo, concedidas);
        List<Sessao.Sessao> v;
        using (_trava.EnterScope())
        {
            _desligado = true;
            foreach (var trabalho in _janelasAgendadas.Values)
                trabalho.Dispose();
            _janelasAgendadas.Clear();
            _janelas.Clear();
            v = [.. _sessoes.Values];
        }
        foreach (var s in v)
            s.Encerrar(new MotivoDeFim.Encerramento(),
                new ScreenBye(ScreenByeCode.Normal, "o Obvevo no PC está saindo"));
        // Waits at most one second for all sessions to end before dropping the screen.
        await Task.WhenAny(
            Task.WhenAll(v.Select(s => s.Fim)),
            Task.Delay(TimeSpan.FromSeconds(1)))
            .ConfigureAwait(false);
        RemoverAgora();
        _dep.Ambiente.Mudou -= AoMudarOPc;
    }

    /// <summary>
    /// Disposing runs the same shutdown, so a second call returns at once.
    /// </summary>
    public async ValueTask DisposeAsync() => await ShutdownAsync().ConfigureAwait(false);

    /// <summary>Sessão ativa de agora (null sem ela).</summary>
    internal Sessao.Sessao? SessaoAtiva
    {
        // Read under the lock, so it reflects the last handover or end.
        get { using (_trava.EnterScope()) return _ativa; }
    }

    internal bool ConsentimentoAberto
    {
        // True while some session's PC20 dialog is open.
        get { using (_trava.EnterScope()) return _consentimento is not null; }
    }

    /// <summary>A tela que o PC transmite agora (null sem tela).</summary>
    internal TelaAberta? TelaAtual
    {
        // The current screen, owned or in courtesy.
        get { using (_trava.EnterScope()) return _tela; }
    }

    /// <summary>A tela segue aberta sem dona, à espera da volta do tablet.</summary>
    internal bool TelaEmCortesia
    {
        // True while the screen is held without an owner after its session ended.
        get { using (_trava.EnterScope()) return _tela is not null && _telaDono is null; }
    }
}
