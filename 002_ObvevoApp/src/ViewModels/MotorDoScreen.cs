/*
 * Builds and owns the PC side of screen sharing. The private constructor subscribes to the monitor
 * source, creates the on-demand virtual monitor and the optional iPad cable, assembles a
 * ScreenHost from the PecasDoMotor parts and gives the view model the host's actions as delegates.
 * The static Criar methods are the only way in, and they return null instead of throwing.
 * LigarServidor comes later, once a ControlServer exists, and enables invites and the cable.
 * Dispose runs once and tears down the host, virtual monitor, cable, environment and source, in
 * that order.
 */
using System.IO;
using System.Runtime.InteropServices;
using Obvevo.Core;
using Obvevo.Core.Identity;
using Obvevo.Core.Screen.Api;
using Obvevo.Core.Screen.Protocol;
using Obvevo.Core.Transport;
using Obvevo.Screen;
using Obvevo.Screen.Display;
using Obvevo.Screen.Sessao;
using Obvevo.Screen.Video;

namespace Obvevo.App.ViewModels;

/// <summary>
/// O lado do PC da tela, como o <see cref="ScreenViewModel"/> quer.
/// Os dois falam pelo evento da sessão: ela é a que sabe o que há de verdade.
/// </summary>
public sealed class MotorDoScreen : IDisposable
{
    private readonly ScreenViewModel _ui;
    private readonly ScreenAjustes _ajustes;
    private readonly PecasDoMotor _pecas;
    private readonly FonteDeMonitor _fonte;
    private readonly RegistroDoScreen _registro;
    private readonly ICaboDoMotor? _cabo;
    private readonly MonitorVirtualSobDemanda _sobDemanda;
    /// <summary>
    /// Null until LigarServidor runs; ConvidarAsync answers SemResposta while it is null.
    /// </summary>
    private ControlServer? _servidor;
    /// <summary>
    /// Set at most once, so DescartarCabo can unsubscribe the same handlers it attached.
    /// </summary>
    private IServidorDoCabo? _servidorDoCabo;
    /// <summary>
    /// Goes from 0 to 1 through Interlocked.Exchange, so a repeated or concurrent Dispose returns
    /// at once.
    /// </summary>
    private int _descartado;

    private MotorDoScreen(ScreenViewModel ui,
        ScreenAjustes ajustes,
        Func<bool> licenca,
        PecasDoMotor pecas,
        Func<TrustedPeer, string?>? nomeNoTrustStore)
    {
        _ui = ui;
        _ajustes = ajustes;
        _pecas = pecas;
        _fonte = pecas.Fonte;
        _registro = pecas.Registro;

        // uma tomada que não abre vira uma linha no log
        _fonte.Falha += static t => Diagnostico.Escrever($"screen: saídas: {t}");
        // Host is only assigned further down, so ?. skips output changes that arrive before then.
        _fonte.SaidasMudaram += _ => Host?.AoMudarAsSaidas(NomeDoOutroMonitor());
        _fonte.Iniciar();

        _sobDemanda = new MonitorVirtualSobDemanda(ui, ajustes, _fonte, pecas.Ambiente, pecas.Relogio,
            pecas.LogDoMonitorVirtual);
        // Null when the PC is not native x64, no cable factory was supplied, or the factory threw.
        _cabo = CriarCabo(ui, pecas);

        ScreenHostConfig config = new()
        {
            TouchEnabled = ajustes.ToqueLigado,
            ArquivoDeRetomadas = pecas.ArquivoDeRetomadas,
        };

        // Hands the host delegates back into this motor: monitor switches reconnect the device,
        // the per-device mode comes from the saved settings through ParaModo, and without a cable
        // both USB slots fall back to their Null instances.
        DependenciasDoHost deps = new()
        {
            IsEntitled = licenca,
            Ui = ui,
            OutrosMonitores = new MonitoresDaEscolha(_fonte, ajustes,
                (deviceId, motivo) => AoTrocarMonitor(deviceId, motivo),
                () => _sobDemanda.PodePrender,
                () => _sobDemanda.Preso is { } preso ? SaidasDoWindows.ParaAInterface(preso) : null,
                () => _sobDemanda.EstenderEmPausa),
            Video = pecas.Video,
            Injetor = pecas.Injetor,
            Ambiente = pecas.Ambiente,
            Registro = _registro,
            ModoEscolhido = deviceId => ParaModo(ajustes.ModoDe(deviceId)),
            NomeNoTrustStore = nomeNoTrustStore ?? (static _ => null),

            // sem o cabo, o Usb fica vazio e tudo segue pelo Wi-Fi, como antes
            Usb = _cabo?.Ligacoes ?? NullUsbScreenLinks.Instance,
            Cabo = _cabo ?? NullCaboDoIPad.Instance,
            X64Nativo = pecas.X64Nativo,
            CaboAutomaticoVinculado = CaboVinculado,
            AntesDeEstender = AntesDeEstenderAsync,
            Relogio = pecas.Relogio,
        };
        Host = new ScreenHost(config, deps);
        Host.Event += ui.AoEventoDoHost;

        // Linked only after the host exists, because the on-demand monitor needs it.
        _sobDemanda.Ligar(Host);

        // a tela do iPad manda por aqui, porque o host é do motor
        ui.Desconectar = Host.Disconnect;
        ui.ToqueMudou = Host.SetTouchEnabled;
        ui.ModoMudou = AoMudarModo;
        ui.GerarDiagnostico = () => Task.Run(GerarDiagnostico);
        ui.X64Nativo = pecas.X64Nativo;

        // The view model gets the cable only when one exists; DescartarCabo later swaps it for
        // NullCaboDoIPad.
        if (_cabo is not null)
        {
            ui.LigarCabo(_cabo);
        }
    }

    /// <summary>
    /// Every failure path returns null instead of throwing, which leaves the host on Wi-Fi only.
    /// The pairing check handed to the factory is false while ui.TemIPadPareado is unset.
    /// </summary>
    private static ICaboDoMotor? CriarCabo(ScreenViewModel ui, PecasDoMotor pecas)
    {
        if (!pecas.X64Nativo)
        {
            Diagnostico.Escrever("screen: cabo do iPad desligado: este PC não é x64 nativo; o iPad segue pelo Wi-Fi");
            return null;
        }

        // sem a montagem do cabo, o iPad segue pelo Wi-Fi igual
        Func<Func<bool>, Action<string>, ICaboDoMotor?>? cabo = pecas.Cabo;
        if (cabo is null)
        {
            return null;
        }

        try
        {
            return cabo(() => ui.TemIPadPareado?.Invoke() ?? false, t => Diagnostico.Escrever($"screen: {t}"));
        }
        catch (Exception e)
        {
            Diagnostico.Escrever($"screen: o cabo do iPad não subiu: {e}");
            return null;
        }
    }

    /// <summary>
    /// True only when ScreenUsbAuto is exactly true (null counts as false) and UsbSerials contains
    /// the serial under an ordinal, case-sensitive comparison. For example, "abc" does not match a
    /// stored "ABC".
    /// </summary>
    internal static bool CaboVinculado(TrustedPeer par, string serial) =>
        par.ScreenUsbAuto == true
        && par.UsbSerials is { } serials
        && serials.Contains(serial, StringComparer.Ordinal);

    /// <summary>
    /// Pins the on-demand virtual monitor for the peer, then sizes it to the spec using the pinned
    /// monitor's GDI name. The finally refreshes the source even on failure or cancellation, so the
    /// output list shows whatever was created.
    /// </summary>
    private async Task AntesDeEstenderAsync(TrustedPeer par, MonitorSpec spec, CancellationToken ct)
    {
        try
        {
            await _sobDemanda.PrenderAsync(par, ct).ConfigureAwait(false);
            await _ui.AjustarMonitorVirtualAsync(par, spec, ct, _sobDemanda.Preso?.GdiName).ConfigureAwait(false);
        }
        finally
        {
            _fonte.Atualizar();
        }
    }

    public ScreenHost Host { get; }

    internal MonitorVirtualSobDemanda SobDemanda => _sobDemanda;

    /// <summary>
    /// Read only in Dispose: the virtual monitor is told to reopen when this is true and the host
    /// returns at least one resume grant on quit.
    /// </summary>
    public bool ReabreAoSair { get; set; }

    // null fora do Windows ou quando o motor não sobe: aí o app segue sem o que dele depende

    public static MotorDoScreen? Criar(
        ScreenViewModel ui,
        ScreenAjustes ajustes,
        Func<bool> licenca,
        Func<TrustedPeer, string?>? nomeNoTrustStore = null)
        => OperatingSystem.IsWindows() ? Criar(ui, ajustes, licenca, () => CodificadorMf.Listar(null), PecasDoMotor.DoWindows, nomeNoTrustStore) : null;

    /// <summary>
    /// A non-null reason from the encoder check is logged and means no motor. The parts factory
    /// runs inside the try, so a failure building the parts or the motor also yields null.
    /// </summary>
    internal static MotorDoScreen? Criar(
        ScreenViewModel ui,
        ScreenAjustes ajustes,
        Func<bool> licenca,
        Func<(IReadOnlyList<string> hardware, IReadOnlyList<string> software)> listarCodificadores,
        Func<PecasDoMotor> pecas,
        Func<TrustedPeer, string?>? nomeNoTrustStore = null)
    {
        try
        {
            string? motivo = ProntidaoDoCodificador.MotivoParaNaoAnunciar(listarCodificadores);
            if (motivo is not null)
            {
                Diagnostico.Escrever($"screen: o motor não subiu: {motivo}");
                return null;
            }
            return new MotorDoScreen(ui, ajustes, licenca, pecas(), nomeNoTrustStore);
        }
        catch (Exception e)
        {
            Diagnostico.Escrever($"screen: o motor não subiu: {e}");
            return null;
        }
    }

    public void LigarServidor(ControlServer servidor)
    {
        _servidor = servidor;
        _ui.Convidar = ConvidarAsync;
        LigarCaboAoServidor(new ServidorDoCabo(servidor));
    }

    /// <summary>
    /// Does nothing without a cable or on a second call. If the listener throws, the handlers stay
    /// attached but the cable is never started, so the iPad stays on Wi-Fi.
    /// </summary>
    internal void LigarCaboAoServidor(IServidorDoCabo servidor)
    {
        if (_cabo is null || _servidorDoCabo is not null)
        {
            return;
        }

        _servidorDoCabo = servidor;
        servidor.ScreenCableHintReceived += AoCableHint;
        servidor.LoopbackSemSessao += AoLoopbackSemSessao;
        int porta;
        try
        {
            porta = servidor.StartLoopbackListener();
        }
        catch (Exception e)
        {
            Diagnostico.Escrever($"screen: o listener de loopback do cabo não abriu ({e.Message}); o iPad segue pelo Wi-Fi");
            return;
        }

        _cabo.Iniciar(porta);
    }

    /// <summary>
    /// Forwards the hint only for an iOS peer, and an unset EhParIos counts as no. Errors are
    /// logged rather than thrown back into the server event.
    /// </summary>
    private void AoCableHint(string deviceId)
    {
        try
        {
            if (_ui.EhParIos?.Invoke(deviceId) is true)
            {
                _cabo?.AoCableHint(deviceId);
            }
            else
            {
                Diagnostico.Escrever($"screen: cable_hint de {deviceId} ignorado: não é par ios");
            }
        }
        catch (Exception e)
        {
            Diagnostico.Escrever($"screen: cable_hint de {deviceId}: {e.Message}");
        }
    }

    /// <summary>
    /// Hands the cable the remote port of a loopback connection that had no session; errors are
    /// only logged.
    /// </summary>
    private void AoLoopbackSemSessao(int portaRemota)
    {
        try
        {
            _cabo?.AoSessaoFalhar(portaRemota);
        }
        catch (Exception e)
        {
            Diagnostico.Escrever($"screen: loopback sem sessão na porta {portaRemota}: {e.Message}");
        }
    }

    /// <summary>
    /// Any choice other than the two listed, including null, yields null, meaning no stored
    /// preference.
    /// </summary>
    private static ScreenMode? ParaModo(EscolhaDeModo? escolha) => escolha switch
    {
        EscolhaDeModo.Espelhar => ScreenMode.Mirror,
        EscolhaDeModo.OutroMonitor => ScreenMode.Extend,
        _ => null,
    };

    /// <summary>
    /// A missing choice defaults to Extend here. The device is reconnected only when Extend is
    /// chosen and the host's ModoEfetivo also resolves Extend to Extend; otherwise only SetMode
    /// applies.
    /// </summary>
    private void AoMudarModo(string deviceId)
    {
        ScreenMode modo = ParaModo(_ajustes.ModoDe(deviceId)) ?? ScreenMode.Extend;
        Host.SetMode(deviceId, modo);

        if (modo == ScreenMode.Extend && Host.ModoEfetivo(ScreenMode.Extend) == ScreenMode.Extend)
        {
            Host.Reconnect(deviceId, "outro monitor escolhido no PC");
        }
    }

    private void AoTrocarMonitor(string deviceId, string motivo) => Host.Reconnect(deviceId, motivo);

    /// <summary>
    /// Prefers the tablet's on-demand monitor. Otherwise it picks the other extend target from the
    /// configured monitor and DevolveAPrincipal, and returns null when there is none.
    /// </summary>
    private string? NomeDoOutroMonitor()
    {
        IReadOnlyList<SaidaDeVideo> saidas = [.. _fonte.Saidas.Select(SaidasDoWindows.ParaAInterface)];

        string? nome = _sobDemanda.NomeDoMonitorDoTablet(saidas);
        if (nome is null)
        {
            SaidaDeVideo? outro = ResolucaoDoMonitor.OutroMonitorDoEstender(
                saidas, _ajustes.Monitor, _ui.DevolveAPrincipal);
            if (outro is null)
            {
                return null;
            }

            nome = outro.Nome;
        }

        return nome;
    }

    /// <summary>
    /// Revokes the device on the host first, then removes it from the monitor source and the saved
    /// settings.
    /// </summary>
    public void Esquecer(string deviceId)
    {
        Host.Revoke(deviceId);
        _fonte.Esquecer(deviceId);
        _ajustes.Esquecer(deviceId);
    }

    public void Renomear(string deviceId, string nome) => Host.Rename(deviceId, nome);

    /// <summary>
    /// Runs on a worker thread through ui.GerarDiagnostico. Collects the screen-*.log files when
    /// the logs folder exists, plus the main diagnostic log and computed sections, and returns the
    /// package path, or null after logging a failure.
    /// </summary>
    private string? GerarDiagnostico()
    {
        try
        {
            string destino = _pecas.PastaDoDiagnostico();
            string[] sessoes = _pecas.PastaDosLogs is { } pasta && Directory.Exists(pasta)
                ? Directory.GetFiles(pasta, "screen-*.log")
                : [];

            FontesDoDiagnostico fontes = new()
            {
                Sistema = $"Obvevo {VersaoDoApp.Atual} · {Environment.OSVersion} · {RuntimeInformation.OSArchitecture} " +
                    $"(processo {RuntimeInformation.ProcessArchitecture}) · .NET {Environment.Version}",
                Registro = _registro,
                Arquivos = [.. sessoes, Diagnostico.DefaultPath],
                Secoes = new Dictionary<string, Func<string>>
                {
                    ["saidas.txt"] = () => string.Join(Environment.NewLine, _fonte.Saidas.Select(static s => s.ToString()!)),
                    ["codificadores.txt"] = () =>
                    {
                        (IReadOnlyList<string> hardware, IReadOnlyList<string> programa) = _pecas.Codificadores();
                        return $"hardware: {string.Join("; ", hardware)}{Environment.NewLine}software: {string.Join("; ", programa)}";
                    },
                    ["fase.txt"] = () => Host.Fase.ToString(),
                },
            };

            string arquivo = PacoteDeDiagnostico.Gerar(destino, fontes, DateTimeOffset.Now);
            Diagnostico.Escrever($"screen: diagnóstico gravado em {arquivo}");
            return arquivo;
        }
        catch (Exception e)
        {
            Diagnostico.Escrever($"screen: o diagnóstico falhou: {e}");
            return null;
        }
    }

    /// <summary>
    /// Waits for the first of three things: a reply from the same device whose ScreenId matches the
    /// invite (case-insensitive), a Preparing or Streaming phase for that device, or cancellation.
    /// screenId stays null until the send returns, so both handlers ignore anything earlier.
    /// </summary>
    private async Task<ResultadoDoConvite> ConvidarAsync(string deviceId, ScreenMode modo, CancellationToken ct)
    {
        ControlServer? servidor = _servidor;
        if (servidor is null)
        {
            return ResultadoDoConvite.SemResposta;
        }

        // Continuations run asynchronously, so the awaiting code does not run inline on the thread
        // that completes the source.
        TaskCompletionSource<ScreenInviteResponsePayload> resposta = new(TaskCreationOptions.RunContinuationsAsynchronously);
        string? screenId = null;

        void AoResponder(string de, ScreenInviteResponsePayload p)
        {
            // Volatile because screenId is written on this task and read from event threads.
            if (de == deviceId && string.Equals(p.ScreenId, Volatile.Read(ref screenId), StringComparison.OrdinalIgnoreCase))
            {
                resposta.TrySetResult(p);
            }
        }

        // a sessão do iPad já preparando ou transmitindo vale como aceite
        void AoMudarFase(ScreenEvent e)
        {
            string? d = e is ScreenEvent.Phase fase
                ? fase.Value switch
                {
                    ScreenPhase.Preparing preparando => preparando.Info.DeviceId,
                    ScreenPhase.Streaming transmitindo => transmitindo.Info.DeviceId,
                    _ => null,
                }
                : null;
            if (d == deviceId && Volatile.Read(ref screenId) is { } id)
            {
                resposta.TrySetResult(new ScreenInviteResponsePayload(id, true, null));
            }
        }

        servidor.ScreenInviteResponded += AoResponder;
        Host.Event += AoMudarFase;
        try
        {
            ScreenInvitePayload convite;
            try
            {
                convite = await servidor.SendScreenInviteAsync(deviceId, modo, ct);
            }
            catch (ScreenInviteException e)
            {
                Diagnostico.Escrever($"screen: convite a {deviceId} não saiu: {e.Message}");
                // A peer that is not a screen client counts as out of date; any other send failure
                // counts as no answer.
                return e.Failure == ScreenInviteFailure.PeerNotScreenClient ? ResultadoDoConvite.Desatualizado : ResultadoDoConvite.SemResposta;
            }
            Volatile.Write(ref screenId, convite.ScreenId);

            using (ct.Register(() => resposta.TrySetCanceled(ct)))
            {
                ScreenInviteResponsePayload resp;
                try
                {
                    resp = await resposta.Task;
                }
                catch (OperationCanceledException)
                {
                    if (Guid.TryParse(convite.ScreenId, out Guid id))
                    {
                        // cancelado: a id sai da tabela de convites do servidor
                        servidor.RevokeScreenInvite(id);
                    }
                    return ResultadoDoConvite.SemResposta;
                }

                // A decline maps Busy to Ocupado, Unsupported to Desatualizado, and any other
                // reason to Recusado.
                return resp.Accepted ? ResultadoDoConvite.Aceito : resp.Reason switch
                {
                    ScreenInviteDeclineReason.Busy => ResultadoDoConvite.Ocupado,
                    ScreenInviteDeclineReason.Unsupported => ResultadoDoConvite.Desatualizado,
                    _ => ResultadoDoConvite.Recusado,
                };
            }
        }
        finally
        {
            // Runs on every return path, so a finished invite no longer listens to replies or
            // phases.
            servidor.ScreenInviteResponded -= AoResponder;
            Host.Event -= AoMudarFase;
        }
    }

    /// <summary>
    /// The reopen decision is taken from the quit grants before shutdown. Shutdown waits at most 2
    /// s, and errors are logged so the rest of the teardown still runs.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _descartado, 1) != 0)
        {
            return;
        }

        bool reabre = false;
        try
        {
            reabre = ReabreAoSair && Host.QuitResumeGrants().Count > 0;
            Host.ShutdownAsync().Wait(TimeSpan.FromSeconds(2));
        }
        catch (Exception e)
        {
            Diagnostico.Escrever($"screen: saída do motor: {e.Message}");
        }

        _sobDemanda.AoSair(reabre);
        _sobDemanda.Dispose();

        DescartarCabo();

        // o hardware para depois de quem escreve nele, e a fonte só sai com tudo que dela depende
        (_pecas.Ambiente as IDisposable)?.Dispose();
        _fonte.Dispose();
    }

    /// <summary>
    /// Unsubscribes from the server and points the view model at NullCaboDoIPad before disposing
    /// the cable. It waits up to 2 s, and a timeout or error is only logged.
    /// </summary>
    private void DescartarCabo()
    {
        IServidorDoCabo? servidorDoCabo = _servidorDoCabo;
        if (servidorDoCabo is not null)
        {
            servidorDoCabo.ScreenCableHintReceived -= AoCableHint;
            servidorDoCabo.LoopbackSemSessao -= AoLoopbackSemSessao;
        }

        if (_cabo is null)
        {
            return;
        }

        _ui.LigarCabo(NullCaboDoIPad.Instance);

        try
        {
            if (!_cabo.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(2)))
            {
                Diagnostico.Escrever("screen: o cabo do iPad não fechou em 2 s");
            }
        }
        catch (Exception e)
        {
            Diagnostico.Escrever($"screen: saída do cabo do iPad: {e.Message}");
        }
    }
}
