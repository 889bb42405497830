/*
 * Decides when the virtual monitor joins and leaves the desktop. A single lock (_trava) guards the
 * pending timer, the pinned display, the failure pause, the pending reason and the exit flag.
 * Ligar subscribes to the host, the display source, the PC environment and the UI, then makes one
 * give-back attempt in the background. PrenderAsync runs when a tablet extends: it cancels any
 * scheduled exit, tries Religar and then Estender, and throws MonitorVirtualNaoPrendeu when
 * neither brings the display. The event handlers only schedule or cancel. Soltar is called only
 * from TentarSoltarAsync, which re-checks generation, readiness, console, lock and resume before
 * releasing inside the host's no-session section.
 */
using System.Diagnostics.CodeAnalysis;
using Obvevo.Core.Identity;
using Obvevo.Screen;
using Obvevo.Screen.Display;
using Obvevo.Screen.MonitorVirtual;
using Obvevo.Screen.Sessao;

namespace Obvevo.App.ViewModels;

// Pins the virtual monitor to the desktop when a tablet asks to extend onto it, and takes
// it back out: on a timer once no session is left, when the desktop changes without a
// session, when the PC's own console comes back (unlock, switch user), and on exit.

internal sealed class MonitorVirtualSobDemanda : IDisposable
{
    private readonly ScreenViewModel _ui;
    private readonly ScreenAjustes _ajustes;
    private readonly FonteDeMonitor _fonte;
    private readonly IAmbienteDoPc _ambiente;
    private readonly TimeProvider _relogio;
    private readonly Action<string> _log;

    /// <summary>
    /// Grace period the three event handlers pass to Agendar; a tablet that extends within it
    /// cancels the exit through CancelarASaida.
    /// </summary>
    public static readonly TimeSpan Folga = TimeSpan.FromSeconds(10);

    /// <summary>
    /// How long PrenderAsync polls for the display after Religar reports Religado or JaEstava,
    /// before it falls back to Estender.
    /// </summary>
    public static readonly TimeSpan PrazoDoReligar = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Polling budget after Estender returns 0; a nonzero return fails without polling.
    /// </summary>
    public static readonly TimeSpan PrazoDoEstender = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Poll step of EsperarOVddAsync; with the 5 s budget that is roughly 50 refreshes of the
    /// display source.
    /// </summary>
    public static readonly TimeSpan IntervaloDaEspera = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// After a failed pin, PodePrender, NomeDoMonitorDoTablet and PrenderAsync treat the virtual
    /// monitor as off for this long, unless AoMudarAsSaidas sees its display being connected and
    /// clears the pause.
    /// </summary>
    public static readonly TimeSpan PausaDepoisDaFalha = TimeSpan.FromSeconds(60);

    // The exit only waits for the give back, bounded.
    public static readonly TimeSpan PrazoDaSaida = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Cancelled only by Dispose; its token goes to SemSessaoAsync, and an
    /// OperationCanceledException while it is cancelled ends TentarSoltarAsync without a log.
    /// </summary>
    private readonly CancellationTokenSource _fim = new();
    /// <summary>
    /// Guards _agendado, _motivoAgendado, _preso, _falhouAte, _pendente, _saindo and
    /// _avisouUnicaTela, and the _geracao increment in CancelarASaida.
    /// </summary>
    private readonly Lock _trava = new();

    private ScreenHost? _host;
    /// <summary>
    /// The single pending give-back timer. Agendar replaces it, and the callback clears it only
    /// when it is still the same instance, so an older timer firing late cannot wipe out a newer
    /// one.
    /// </summary>
    private ITimer? _agendado;
    /// <summary>
    /// Compared in Agendar so rescheduling for the same reason is not logged again.
    /// </summary>
    private string? _motivoAgendado;

    /// <summary>
    /// Reason of a give-back held back by the lock screen or another console session; AoMudarOPc
    /// takes it and clears it in one locked step, so each stored reason is retried once.
    /// </summary>
    private string? _pendente;
    /// <summary>
    /// End of the failure pause; null means no pause.
    /// </summary>
    private DateTimeOffset? _falhouAte;

    // Read and written under _trava.
    private bool _saindo;

    // The only remaining display is the virtual monitor: logged once.
    private bool _avisouUnicaTela;

    /// <summary>
    /// Display pinned for the tablet; NomeDoMonitorDoTablet matches it against a fresh list by
    /// GdiName.
    /// </summary>
    private Obvevo.Screen.Display.SaidaDeVideo? _preso;

    // To cancel an exit already scheduled.
    private int _geracao;

    /// <summary>
    /// True only while the primary handover and Soltar run, so AoMudarAsSaidas ignores the display
    /// changes the release itself causes.
    /// </summary>
    private bool _soltando;

    /// <summary>
    /// Last answer of ProntoParaPrender, cached by LerPronto for the places that do not query the
    /// monitor themselves.
    /// </summary>
    private bool _pronto;

    /// <summary>
    /// 0 until Dispose sets it to 1 with Interlocked; from then on Agendar schedules nothing and
    /// TentarSoltarAsync stops, except for the exit call.
    /// </summary>
    private int _descartado;

    public MonitorVirtualSobDemanda(ScreenViewModel ui, ScreenAjustes ajustes, FonteDeMonitor fonte,
        IAmbienteDoPc ambiente, TimeProvider relogio, Action<string> log)
    {
        _ui = ui;
        _ajustes = ajustes;
        _fonte = fonte;
        _ambiente = ambiente;
        _relogio = relogio;
        _log = log;
    }

    /// <summary>
    /// Optional hook awaited just before the release, after every check has passed and outside the
    /// host's no-session section.
    /// </summary>
    internal Func<Task>? AntesDoTrilho { get; set; }

    /// <summary>
    /// Must run before anything else acts: TentarSoltarAsync and AoMudarAsSaidas both stop while
    /// _host is null.
    /// </summary>
    public void Ligar(ScreenHost host)
    {
        _host = host;

        host.Livre += AoFicarLivre;
        _fonte.SaidasMudaram += AoMudarAsSaidas;
        _ambiente.Mudou += AoMudarOPc;

        _ui.TrabalhoNoMonitorVirtualMudou += AoTrabalharNoMonitorVirtual;

        // Fire and forget with no generation, so CancelarASaida cannot stop it; TentarSoltarAsync
        // logs its own exceptions.
        System.Threading.Tasks.Task.Run(() => TentarSoltarAsync("ao abrir, sem sessão", geracao: null));
    }

    /// <summary>
    /// True only when a virtual monitor exists, this session owns the console, no failure pause is
    /// running, its display is not already on the desktop and the monitor reports it is ready.
    /// </summary>
    public bool PodePrender
    {
        get
        {
            var vdd = _ui.MonitorVirtual;

            if (vdd is null || _ambiente.ForaDaConsole || FalhouHaPouco())
                return false;

            if (Saidas().Any(s => s.DoVdd))
                return false;

            return vdd.ProntoParaPrender();
        }
    }

    public Obvevo.Screen.Display.SaidaDeVideo? Preso
    {
        get { lock (_trava) return _preso; }
    }

    /// <summary>
    /// True while a failed pin is paused but the monitor chosen in the settings would otherwise pin
    /// the virtual monitor.
    /// </summary>
    public bool EstenderEmPausa => FalhouHaPouco() && ResolucaoDoMonitor.PrendeOMonitorVirtual(Saidas(), _ajustes.Monitor);

    public string? NomeDoMonitorDoTablet(IReadOnlyList<SaidaDeVideo> saidas)
    {
        // The display that was actually pinned, when it is still there.
        var preso = Preso;

        if (preso is not null)
        {
            var ainda = saidas.FirstOrDefault(s => s.DoVdd && string.Equals(s.GdiName, preso.GdiName, StringComparison.OrdinalIgnoreCase));

            if (ainda is not null)
                return ainda.Nome;
        }

        // No pinned display to show, so it answers for a pin that would be attempted now, using
        // the readiness cached by the last LerPronto instead of querying the monitor.
        if (Volatile.Read(ref _pronto) && !_ambiente.ForaDaConsole && !FalhouHaPouco() && ResolucaoDoMonitor.PrendeOMonitorVirtual(saidas, _ajustes.Monitor))
            return _ui.MonitorDoVdd.Nome;

        return null;
    }

    /// <summary>
    /// Every path that acts on the monitor calls this first, which keeps _pronto current for
    /// AoMudarAsSaidas and NomeDoMonitorDoTablet.
    /// </summary>
    private bool LerPronto(IMonitorVirtual mv)
    {
        var pronto = mv.ProntoParaPrender();

        Volatile.Write(ref _pronto, pronto);

        return pronto;
    }

    // ------------------------------------------------------------ somebody asked

    public async Task PrenderAsync(TrustedPeer par, CancellationToken ct)
    {
        // Returns quietly when nothing needs pinning and throws MonitorVirtualNaoPrendeu when a
        // pin was needed but could not be made.
        var nome = par.DisplayName;

        // Cancelling first keeps a scheduled give-back from taking the display away mid-pin; the
        // generation bump also stops a TentarSoltarAsync already running at its generation checks.
        CancelarASaida(nome + " vai estender");

        // Cleared before any check, so a stale pin is not reported for this tablet if the method
        // returns early or throws.
        lock (_trava) _preso = null;

        var mv = _ui.MonitorVirtual;

        if (mv is null || !LerPronto(mv))
            return;

        _fonte.Atualizar();

        var saidas = Saidas();

        // Already on the desktop: it counts as pinned only when it is the tablet's chosen monitor,
        // and Religar is not called.
        if (saidas.Any(s => s.DoVdd))
        {
            if (ResolucaoDoMonitor.MonitorVirtualEODoTablet(saidas, _ajustes.Monitor))
                GuardarPreso();

            _log($"monitor virtual: já estava na área de trabalho para {nome}");

            return;
        }

        if (!ResolucaoDoMonitor.PrendeOMonitorVirtual(saidas, _ajustes.Monitor))
        {
            _log($"monitor virtual: fica fora da área de trabalho para {nome}: o monitor escolhido é {_ajustes.Monitor?.Nome}");
            return;
        }

        // renovar false keeps the original end of the pause, so repeated attempts during it do not
        // push the 60 s further.
        if (FalhouHaPouco())
            Falhar(nome, $"a última tentativa falhou há menos de {PausaDepoisDaFalha.TotalSeconds:0} s", renovar: false);

        // Each of these checks throws, so the first that holds ends the attempt; the console and
        // lock checks start a fresh 60 s pause.
        if (_ambiente.ForaDaConsole)
            Falhar(nome, "esta sessão do Windows não é a da console");

        if (_ambiente.Bloqueado)
            Falhar(nome, "o PC está bloqueado (ou no protetor de tela)");

        var inicio = _relogio.GetTimestamp();

        var resultado = mv.Religar();
        var como = resultado.Texto;

        // Falls back to Estender when Religar reports anything but Religado or JaEstava, or when the
        // display has not appeared within 5 s. Worst case the wait is 5 + 10 = 15 s.
        if (resultado.Como is not (ComoReligou.Religado or ComoReligou.JaEstava)
            || !await EsperarOVddAsync(PrazoDoReligar, ct).ConfigureAwait(false))
        {
            var estendeu = mv.Estender();

            _log($"monitor virtual: religar só ele não trouxe o monitor para {nome} ({resultado.Texto}); " +
                 $"vai pelo Estender (SetDisplayConfig = {estendeu})");

            como = "pelo Estender, a reserva";

            // Estender returns a SetDisplayConfig code; only 0 goes on to polling.
            if (estendeu != 0 || !await EsperarOVddAsync(PrazoDoEstender, ct).ConfigureAwait(false))
                Falhar(nome, estendeu != 0
                    ? $"religar: {resultado.Texto}; Estender: SetDisplayConfig {estendeu}"
                    : $"religar: {resultado.Texto}; o Estender não trouxe o monitor em {(PrazoDoReligar + PrazoDoEstender).TotalSeconds:0} s");
        }

        // Reached only on success, which ends any failure pause.
        lock (_trava) _falhouAte = null;

        GuardarPreso();

        _log($"monitor virtual: preso para {nome} ({como}, {_relogio.GetElapsedTime(inicio).TotalMilliseconds:0} ms)");

        _ui.AtualizarNaUi();
    }

    private void GuardarPreso()
    {
        // Takes the first virtual monitor display in the source's current list; if the display has
        // gone again, _preso becomes null.
        var preso = _fonte.Saidas.FirstOrDefault(s => SaidasDoWindows.ParaAInterface(s).DoVdd);

        lock (_trava) _preso = preso;

        if (preso is not null)
            _ui.ViuOMonitorDoVdd(SaidasDoWindows.ParaAInterface(preso));
    }

    /// <summary>
    /// Logs, then always throws; with renovar true a new 60 s pause starts from now.
    /// </summary>
    [DoesNotReturn]
    private void Falhar(string nome, string motivo, bool renovar = true)
    {
        if (renovar)
            lock (_trava) _falhouAte = _relogio.GetUtcNow() + PausaDepoisDaFalha;

        _log($"monitor virtual: não prendeu para {nome}: {motivo}; a sessão cai no espelho");

        throw new MonitorVirtualNaoPrendeu(motivo);
    }

    private bool FalhouHaPouco()
    {
        lock (_trava)
        {
            // The comparison is strict, so a pause ending exactly now counts as over.
            return _falhouAte is { } ate && _relogio.GetUtcNow() < ate;
        }
    }

    /// <summary>
    /// Looks before checking the time, so the display is checked once more even when the budget is
    /// already spent; cancellation of ct throws out of Task.Delay.
    /// </summary>
    private async Task<bool> EsperarOVddAsync(TimeSpan prazo, CancellationToken ct)
    {
        var inicio = _relogio.GetTimestamp();

        while (true)
        {
            _fonte.Atualizar();

            if (Saidas().Any(s => s.DoVdd))
                return true;

            if (_relogio.GetElapsedTime(inicio) >= prazo)
                return false;

            await Task.Delay(IntervaloDaEspera, _relogio, ct).ConfigureAwait(false);
        }
    }

    // ---------------------------------------------------------------- nobody left

    private void AoFicarLivre()
    {
        // Runs when the host reports it is free; schedules the give-back only if the monitor is
        // ready and its display is on the desktop.
        var vdd = _ui.MonitorVirtual;

        if (vdd is null || !LerPronto(vdd))
            return;

        if (Saidas().Any(s => s.DoVdd))
            Agendar("10 s depois do fim da sessão", Folga);
    }

    private void AoMudarAsSaidas(MudancaDeSaidas m)
    {
        // m.Depois is the list after the change; changes leaving no virtual monitor display are
        // ignored.
        var depois = m.Depois.Select(SaidasDoWindows.ParaAInterface).ToList();

        if (!depois.Any(s => s.DoVdd))
            return;

        // The display being connected lifts the failure pause, even when the give-back is not
        // scheduled below.
        if (m.Ligadas.Select(SaidasDoWindows.ParaAInterface).Any(s => s.DoVdd))
            lock (_trava) _falhouAte = null;

        if (!Volatile.Read(ref _pronto))
            return;

        // Skips changes caused by its own release or by monitor work in the UI, and any moment
        // when there is no host or it is busy.
        if (Volatile.Read(ref _soltando) || _ui.TrabalhandoNoMonitorVirtual || _host is not { Ocupado: false })
            return;

        // With the virtual monitor as the only display there is nothing to give the desktop back
        // to.
        if (depois.All(s => s.DoVdd))
            return;

        // Agendar replaces the pending timer, so a burst of display changes keeps pushing the
        // give-back 10 s further.
        Agendar("voltou à área de trabalho sem sessão", Folga);
    }

    private void AoTrabalharNoMonitorVirtual(bool trabalhando)
    {
        // Monitor work cancels the exit; when it ends, the give-back is scheduled again with the
        // usual grace.
        if (trabalhando)
        {
            CancelarASaida("criando ou ajustando o monitor virtual");

            return;
        }

        var vdd = _ui.MonitorVirtual;

        if (vdd is not null && LerPronto(vdd))
            Agendar("10 s depois de criar ou ajustar o monitor virtual", Folga);
    }

    // A give back held back by the lock or by another Windows session is retried
    // on unlock and when the console comes back.
    private void AoMudarOPc(EventoDoPc e)
    {
        if (e is not (EventoDoPc.Desbloqueou or EventoDoPc.VoltouConsole))
            return;

        string? motivo;

        // Taking and clearing together means two racing events cannot both retry the same reason.
        lock (_trava)
        {
            motivo = _pendente;
            _pendente = null;
        }

        if (motivo is null)
            return;

        var quando = e == EventoDoPc.Desbloqueou ? "no desbloqueio" : "na volta à console";

        // Runs with no generation, so a later CancelarASaida does not stop it; the retry may hold
        // back again and store a new pending reason.
        System.Threading.Tasks.Task.Run(() => TentarSoltarAsync(motivo, geracao: null, depois: quando));
    }

    // ------------------------------------------------------------ the give back

    private void Agendar(string motivo, TimeSpan atraso, bool avisar = true)
    {
        // A negative delay, such as a resume time that has just passed, fires at once.
        if (atraso < TimeSpan.Zero)
            atraso = TimeSpan.Zero;

        ITimer este;
        bool mudou;
        int geracao;

        lock (_trava)
        {
            // After AoSair or Dispose nothing new is scheduled.
            if (_saindo || Volatile.Read(ref _descartado) != 0)
                return;

            mudou = _agendado is null || _motivoAgendado != motivo;

            _agendado?.Dispose();

            // Captures the generation now; any CancelarASaida afterwards makes this timer's
            // TentarSoltarAsync return without acting.
            geracao = _geracao;
            // Assigned first so the lambda can capture it. A timer firing at once blocks on _trava
            // inside the callback until Agendar releases it, so the callback always sees the real
            // instance.
            este = null!;

            este = _relogio.CreateTimer(
                estado =>
                {
                    lock (_trava)
                    {
                        if (ReferenceEquals(_agendado, este))
                        {
                            _agendado = null;
                            _motivoAgendado = null;
                        }
                    }

                    // Discarded task: TentarSoltarAsync catches its own exceptions.
                    _ = TentarSoltarAsync(motivo, geracao);
                },
                null, atraso, System.Threading.Timeout.InfiniteTimeSpan);

            _agendado = este;
            _motivoAgendado = motivo;
        }

        // Only a new timer or a changed reason is logged.
        if (mudou && avisar)
            _log($"monitor virtual: sai da área de trabalho em {atraso.TotalSeconds:0} s, se nenhum tablet estender antes ({motivo})");
    }

    private void CancelarASaida(string porque)
    {
        ITimer? cancelado;
        string? motivo;

        lock (_trava)
        {
            // Bumped even when no timer is pending, which is what stops a callback that has
            // already fired.
            _geracao++;

            cancelado = _agendado;
            motivo = _motivoAgendado;

            _agendado = null;
            _motivoAgendado = null;
        }

        if (cancelado is null)
            return;

        cancelado.Dispose();

        _log($"monitor virtual: a saída marcada ({motivo}) foi cancelada: {porque}");
    }

    // ------------------------------------------------------ giving the PC back

    private async Task TentarSoltarAsync(string motivo, int? geracao, bool saindo = false, string? depois = null)
    {
        // saindo marks the exit call, which skips the _saindo, disposal and resume checks; geracao
        // null skips both generation checks.
        var rotulo = depois is null ? motivo : $"{motivo}, {depois}";

        try
        {
            lock (_trava)
            {
                if (!saindo && _saindo)
                    return;
            }

            if (!saindo && Volatile.Read(ref _descartado) != 0)
                return;

            if (geracao is { } g && g != Volatile.Read(ref _geracao))
                return;

            if (_host is not { } host || _ui.MonitorVirtual is not { } mv)
                return;

            if (!LerPronto(mv))
                return;

            _fonte.Atualizar();

            var saidas = Saidas();
            var vdd = saidas.FirstOrDefault(s => s.DoVdd);

            if (vdd is null)
            {
                _log($"monitor virtual: já fora da área de trabalho ({rotulo})");

                return;
            }

            // Records the display it saw before any decision.
            _ui.ViuOMonitorDoVdd(vdd);

            if (_ui.TrabalhandoNoMonitorVirtual)
            {
                _log($"monitor virtual: fica ({rotulo}): criando ou ajustando o monitor virtual; sai depois");

                return;
            }

            // Only display left: it stays, and _avisouUnicaTela limits the log to the first time.
            if (saidas.All(s => s.DoVdd))
            {
                lock (_trava)
                {
                    var primeiraVez = !_avisouUnicaTela;
                    _avisouUnicaTela = true;

                    if (primeiraVez)
                        _log($"monitor virtual: fica na área de trabalho ({rotulo}): é a única tela");
                }

                return;
            }

            if (_ambiente.ForaDaConsole)
            {
                // Stored so AoMudarOPc retries on VoltouConsole.
                lock (_trava)
                    _pendente = motivo;

                _log($"monitor virtual: fica preso ({rotulo}): esta sessão do Windows não é a da console; tenta de novo quando ela voltar");

                return;
            }

            if (_ambiente.Bloqueado)
            {
                // Stored so AoMudarOPc retries on Desbloqueou.
                lock (_trava)
                    _pendente = motivo;

                _log($"monitor virtual: fica preso ({rotulo}): o PC está bloqueado (ou no protetor de tela); tenta de novo no desbloqueio");

                return;
            }

            var agora = _relogio.GetUtcNow();

            // While the host's resume time lies ahead, the release waits and a timer fires when it
            // ends; the exit call skips this.
            if (!saindo && host.RetomadaAte is { } retomada && retomada > agora)
            {
                _log($"monitor virtual: fica até a retomada sem PC20 vencer, às {retomada.ToLocalTime():HH:mm:ss} ({rotulo})");

                // avisar false because the line above has already logged.
                Agendar("a retomada venceu sem o tablet voltar", retomada - agora, avisar: false);

                return;
            }

            if (AntesDoTrilho is { } antes)
                await antes().ConfigureAwait(false);

            string? fica = null;
            Obvevo.Screen.MonitorVirtual.ResultadoDeSoltar? soltou = null;

            // A false result is logged as a screen session on the PC. Inside, the generation and
            // monitor-work checks repeat, since a tablet may have extended meanwhile; fica carries
            // the reason for staying out.
            if (!await host.SemSessaoAsync(async ct =>
            {
                if (geracao is { } g && g != Volatile.Read(ref _geracao))
                {
                    fica = "uma sessão começou";

                    return;
                }

                if (_ui.TrabalhandoNoMonitorVirtual)
                {
                    fica = "criando ou ajustando o monitor virtual; sai depois";

                    return;
                }

                // Cleared in finally even if the handover or Soltar throws.
                Volatile.Write(ref _soltando, true);

                try
                {
                    // With a real monitor to take over, the primary goes back to it before
                    // the virtual monitor is taken off.
                    if (ResolucaoDoMonitor.PrincipalDeVerdade(Saidas()) is not null)
                    {
                        await _ui.DevolverAPrincipalAntesDeSoltarAsync(ct).ConfigureAwait(false);

                        _fonte.Atualizar();

                        var principal = ResolucaoDoMonitor.Principal(Saidas());

                        // Primary still on the virtual monitor after the handover: the release is
                        // skipped rather than removing the primary.
                        if (principal?.DoVdd == true)
                        {
                            fica = "é a principal do Windows, e a principal não voltou ao monitor de verdade";

                            return;
                        }
                    }

                    soltou = mv.Soltar();

                    _fonte.Atualizar();
                }
                finally
                {
                    Volatile.Write(ref _soltando, false);
                }
            }, _fim.Token).ConfigureAwait(false))
            {
                _log($"monitor virtual: fica preso ({rotulo}): há sessão de tela no PC");

                return;
            }

            if (fica is not null)
            {
                _log($"monitor virtual: fica ({rotulo}): {fica}");

                return;
            }

            // Only an actual exit clears _preso; already gone, only display and failures leave it
            // as it was.
            if (soltou is { Saiu: true })
            {
                lock (_trava)
                    _preso = null;

                _log($"monitor virtual: solto ({rotulo}; {soltou.Texto})");
            }
            else if (soltou?.Como == ComoSoltou.JaEstavaSolto)
            {
                _log($"monitor virtual: já fora da área de trabalho ({rotulo})");
            }
            else if (soltou?.Como == ComoSoltou.UnicaTela)
            {
                _log($"monitor virtual: fica na área de trabalho ({rotulo}): é a única tela");
            }
            else if (soltou is not null)
            {
                // A release refused because of the lock keeps the reason for the unlock retry.
                if (soltou.Bloqueado)
                {
                    lock (_trava)
                        _pendente = motivo;
                }

                _log($"monitor virtual: não soltou ({rotulo}): {soltou.Texto}{(soltou.Bloqueado ? "; tenta de novo no desbloqueio" : string.Empty)}");
            }

            _ui.AtualizarNaUi();
        }
        catch (OperationCanceledException) when (_fim.IsCancellationRequested)
        {
        }
        catch (Exception e)
        {
            // Every other failure is logged, including a cancellation not caused by _fim.
            _log($"monitor virtual: soltar falhou ({rotulo}): {e.GetType().Name}: {e.Message}");
        }
    }

    public void AoSair(bool comRetomada)
    {
        // Stops scheduling and disposes the pending timer before deciding anything.
        lock (_trava)
        {
            _saindo = true;
            _agendado?.Dispose();
            _agendado = null;
            _motivoAgendado = null;
        }

        // With comRetomada the display stays pinned and only a log line is written.
        if (comRetomada)
        {
            if (Saidas().Any(s => s.DoVdd) && (_ui.MonitorVirtual?.ProntoParaPrender() ?? false))
                _log("monitor virtual: fica preso ao sair: o tablet volta pela retomada de 60 s na execução nova");

            return;
        }

        try
        {
            // Wait blocks this thread for at most PrazoDaSaida; on timeout it returns false and
            // the attempt keeps running in the background.
            if (!System.Threading.Tasks.Task.Run(() => TentarSoltarAsync("ao sair", geracao: null, saindo: true)).Wait(PrazoDaSaida))
            {
                _log($"monitor virtual: soltar ao sair não terminou em {PrazoDaSaida.TotalSeconds:0} s");
            }
        }
        catch (Exception e)
        {
            _log($"monitor virtual: soltar ao sair falhou: {e.GetType().Name}: {e.Message}");
        }
    }

    public void Dispose()
    {
        // Only the first call gets past this.
        if (Interlocked.Exchange(ref _descartado, 1) != 0)
            return;

        if (_host is { } host)
            host.Livre -= AoFicarLivre;

        _fonte.SaidasMudaram -= AoMudarAsSaidas;
        _ambiente.Mudou -= AoMudarOPc;
        _ui.TrabalhoNoMonitorVirtualMudou -= AoTrabalharNoMonitorVirtual;

        lock (_trava)
        {
            _agendado?.Dispose();
            _agendado = null;
        }

        // Cancels the token handed to SemSessaoAsync.
        _fim.Cancel();
    }

    /// <summary>
    /// Snapshot of the source's current outputs passed through ParaAInterface; it does not call
    /// Atualizar, so callers that need fresh data refresh first.
    /// </summary>
    private IReadOnlyList<SaidaDeVideo> Saidas()
    {
        var saidas = new List<SaidaDeVideo>();

        saidas.AddRange(_fonte.Saidas.Select(SaidasDoWindows.ParaAInterface));

        return saidas.AsReadOnly();
    }
}
