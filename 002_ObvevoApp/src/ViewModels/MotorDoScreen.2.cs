using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Obvevo.Core;
using Obvevo.Core.Screen.Api;
using Obvevo.Core.Screen.Protocol;
using Obvevo.Core.Transport;
using Obvevo.Screen;
using Obvevo.Screen.Display;
using Obvevo.Screen.Video;
using Obvevo.Screen.Input;
using Obvevo.Screen.Integracao;
using Obvevo.Screen.Sessao;

namespace Obvevo.App.ViewModels;

/// <summary>
/// Tudo o que usa o monitor: a fonte viva, os codificadores e a sessão.
/// </summary>
public sealed class MotorDoScreen : IDisposable
{
    private readonly ScreenViewModel _ui;
    private readonly ScreenAjustes _ajustes;
    private readonly PecasDoMotor _pecas;
    private readonly FonteDeMonitor _fonte;
    private readonly RegistroDoScreen _registro;
    private ControlServer? _servidor;

    private MotorDoScreen(ScreenViewModel ui, ScreenAjustes ajustes,
        Func<bool> licenca, PecasDoMotor pecas)
    {
        _ui = ui;
        _ajustes = ajustes;
        _pecas = pecas;
        _fonte = pecas.Fonte;
        _registro = pecas.Registro;
        // These handlers are attached before Iniciar, so failures and output changes from startup
        // are not missed. Host is still null then, hence the ?. in SaidasMudaram.
        _fonte.Falha += t => Diagnostico.Escrever("screen: saídas: " + t);
        // As saídas mudaram: o host recebe o nome do outro monitor de agora.
        _fonte.SaidasMudaram += _ =>
            Host?.AoMudarAsSaidas(NomeDoOutroMonitor());
        _fonte.Iniciar();
        Host = new ScreenHost(
            new ScreenHostConfig
            {
                TouchEnabled = ajustes.ToqueLigado,
                ArquivoDeRetomadas = pecas.ArquivoDeRetomadas,
            },
            new DependenciasDoHost
            {
                IsEntitled = licenca,
                Ui = ui,
                OutrosMonitores = new MonitoresDaEscolha(_fonte, ajustes, AoTrocarMonitor),
                Video = pecas.Video,
                Injetor = pecas.Injetor,
                Ambiente = pecas.Ambiente,
                Registro = _registro,
                ModoEscolhido = deviceId => ParaModo(ajustes.ModoDe(deviceId))
            });
        // The UI callbacks are bound only after Host exists, since they point at its methods.
        Host.Event += ui.AoEventoDoHost;
        ui.Desconectar = Host.Disconnect;
        ui.ToqueMudou = Host.SetTouchEnabled;
        ui.ModoMudou = AoMudarModo;
        // The bundle is built on the thread pool so the UI does not wait on file I/O; a null
        // result means it failed, and the failure is already logged.
        ui.GerarDiagnostico = () => Task.Run(GerarDiagnostico);
    }

    public ScreenHost Host { get; }

    /// <summary>
    /// O motor, ou null quando não há o que o sustente (não é Windows, ou o
    /// sistema recusou a inicialização).
    /// </summary>
    public static MotorDoScreen? Criar(ScreenViewModel ui, ScreenAjustes ajustes, Func<bool> licenca)
    {
        if (!OperatingSystem.IsWindows())
            return null;
        return Criar(ui, ajustes, licenca, () => CodificadorMf.Listar(), PecasDoMotor.DoWindows);
    }

    /// <summary>
    /// Monta o motor com os codificadores e as peças dados de fora; null quando
    /// o codificador não deixa anunciar vídeo ou a montagem falha.
    /// </summary>
    internal static MotorDoScreen? Criar(ScreenViewModel ui, ScreenAjustes ajustes,
        Func<bool> licenca, Func<(IReadOnlyList<string>, IReadOnlyList<string>)> listarCodificadores, Func<PecasDoMotor> pecas)
    {
        try
        {
            // A reason not to advertise video stops the build before any Windows parts are
            // created, so nothing needs disposing.
            var motivoDeNaoAnunciar = ProntidaoDoCodificador.MotivoParaNaoAnunciar(listarCodificadores);
            if (motivoDeNaoAnunciar is not null)
            {
                Diagnostico.Escrever("screen: o motor não subiu: " + motivoDeNaoAnunciar);
                return null;
            }
            // pecas() runs inside the try, so an exception while building the parts also gives
            // null instead of escaping.
            return new MotorDoScreen(ui, ajustes, licenca, pecas());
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
    }

    /// <summary>O modo guardado para um aparelho; null é perguntar.</summary>
    private static ScreenMode? ParaModo(EscolhaDeModo? e) => e switch
    {
        EscolhaDeModo.Espelhar => ScreenMode.Mirror,
        EscolhaDeModo.OutroMonitor => ScreenMode.VirtualDisplay,
        _ => null,
    };

    /// <summary>
    /// O modo mudou nos ajustes: o host passa a usá-lo para o aparelho.
    /// </summary>
    private void AoMudarModo(string deviceId)
    {
        // A device with no saved choice is treated as the other monitor here, while ParaModo alone
        // gives null, which means asking.
        var modo = ParaModo(_ajustes.ModoDe(deviceId)) ?? ScreenMode.VirtualDisplay;
        Host.SetMode(deviceId, modo);
        // Com o outro monitor escolhido e em vigor, a sessão do aparelho é refeita.
        if (modo == ScreenMode.VirtualDisplay)
        {
            // Reconnect runs only when the host reports that VirtualDisplay is actually in effect;
            // if it falls back to another mode, the session is left as it is.
            if (Host.ModoEfetivo(ScreenMode.VirtualDisplay) == ScreenMode.VirtualDisplay) Host.Reconnect(deviceId, "outro monitor escolhido no PC");
        }
    }

    /// <summary>
    /// O outro monitor do PC mudou: a sessão do aparelho é refeita.
    /// </summary>
    private void AoTrocarMonitor(string deviceId, string motivo)
    {
        Host.Reconnect(deviceId, motivo);
    }

    /// <summary>
    /// O nome do outro monitor: o lembrado, pelo nome do GDI e, sem casar, pelo
    /// nome da tela; sem ele, o primeiro que houver. <c>null</c> quando não há
    /// nenhum.
    /// </summary>
    private string? NomeDoOutroMonitor()
    {
        var outras = _fonte.Outras;
        // The GDI name wins, compared ignoring case; the screen name is used only when no GDI name
        // matches, and is compared exactly.
        var saida = _ajustes.Monitor is { } m
            ? outras.FirstOrDefault(s => string.Equals(s.GdiName, m.GdiName, StringComparison.OrdinalIgnoreCase))
                ?? outras.FirstOrDefault(s => string.Equals(s.Nome, m.Nome, StringComparison.Ordinal))
            : null;
        // When the remembered output is gone or nothing is remembered, the first other output is
        // used; with no outputs the result is null.
        return (saida ?? outras.FirstOrDefault())?.Nome;
    }

    public void Esquecer(string deviceId)
    {
        // The host is revoked first so a live session stops before its source selection and saved
        // settings are erased.
        Host.Revoke(deviceId);
        _fonte.Esquecer(deviceId);
        _ajustes.Esquecer(deviceId);
    }

    /// <summary>
    /// Junta os logs do screen e Diagnostico.DefaultPath com o estado das
    /// saídas, dos codificadores e da fase num pacote de diagnóstico.
    /// </summary>
    private string? GerarDiagnostico()
    {
        try
        {
            var pastaDoDiagnostico = _pecas.PastaDoDiagnostico();
            var pastaDosLogs = _pecas.PastaDosLogs;
            // A missing or unset log folder gives no screen logs, but the general diagnostic file
            // is still included.
            var logs = pastaDosLogs is not null && System.IO.Directory.Exists(pastaDosLogs)
                ? System.IO.Directory.GetFiles(pastaDosLogs, "screen-*.log") : Array.Empty<string>();
            var fontes = new FontesDoDiagnostico
            {
                Sistema = $"Obvevo {VersaoDoApp.Atual} · {Environment.OSVersion} · {RuntimeInformation.OSArchitecture} " +
                    $"(processo {RuntimeInformation.ProcessArchitecture}) · .NET {Environment.Version}",
                Registro = _registro,
                Arquivos = [.. logs, Diagnostico.DefaultPath],
                Secoes = new Dictionary<string, Func<string>>
                {
                    ["saidas.txt"] = () => string.Join(Environment.NewLine, _fonte.Saidas.Select(s => s.ToString())),
                    ["codificadores.txt"] = () =>
                    {
                        var (daMaquina, doSistema) = _pecas.Codificadores();
                        return $"hardware: {string.Join("; ", daMaquina)}{Environment.NewLine}software: {string.Join("; ", doSistema)}";
                    },
                    ["fase.txt"] = () => Host.Fase.ToString(),
                },
            };
            var caminho = PacoteDeDiagnostico.Gerar(pastaDoDiagnostico, fontes, DateTimeOffset.Now);
            Diagnostico.Escrever("screen: diagnóstico gravado em " + caminho);
            return caminho;
        }
        catch (Exception e)
        {
            Diagnostico.Escrever($"screen: o diagnóstico falhou: {e}");
            return null;
        }
    }

    /// <summary>
    /// Convida o aparelho e espera a resposta dele, ou a fase que mostra que
    /// ele já aceitou.
    /// </summary>
    private async Task<ResultadoDoConvite> ConvidarAsync(string deviceId, ScreenMode modo,
        CancellationToken ct)
    {
        if (_servidor is not { } servidor)
            return ResultadoDoConvite.SemResposta;
        // RunContinuationsAsynchronously keeps the code after the await off the thread that raised
        // the server or host event, so that event's handler does not run the rest of this method
        // inline.
        var resposta = new TaskCompletionSource<ScreenInviteResponsePayload>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        string? screenId = null;
        void OnInvite(string de, ScreenInviteResponsePayload p)
        {
            // An answer counts only when it comes from this device and names the id of this
            // invite; the id is compared ignoring case.
            if (de == deviceId
                && string.Equals(p.ScreenId, Volatile.Read(in screenId), StringComparison.OrdinalIgnoreCase))
            {
                resposta.TrySetResult(p);
            }
        }
        // A fase de preparo ou de envio para este aparelho vale como aceitação.
        void OnEvento(ScreenEvent e)
        {
            string? doAparelho = e is ScreenEvent.Phase fase
                ? fase.Value switch
                {
                    ScreenPhase.Preparing p => p.Info.DeviceId,
                    ScreenPhase.Streaming s => s.Info.DeviceId,
                    _ => null,
                }
                : null;
            if (doAparelho != deviceId) return;
            if (Volatile.Read(in screenId) is { } id)
                resposta.TrySetResult(new ScreenInviteResponsePayload(id, true));
        }
        // Both handlers are attached before the invite is sent, so an answer or a phase that
        // arrives quickly is not lost; the finally block removes them on every way out.
        servidor.ScreenInviteResponded += OnInvite;
        Host.Event += OnEvento;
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
                // Only HostBusy maps to HostOcupado; every other failure to send reads as SemLiga.
                return e.Failure == ScreenInviteFailure.HostBusy
                    ? ResultadoDoConvite.HostOcupado : ResultadoDoConvite.SemLiga;
            }
            // screenId is written only after the invite is sent, and both handlers read it with
            // Volatile.Read; until then an answer or a Preparing/Streaming phase is ignored,
            // because there is no id to match or to report.
            Volatile.Write(ref screenId, convite.ScreenId);
            // The registration is disposed when the method returns, so a cancellation after the
            // answer arrives cannot cancel an already finished task; TrySetCanceled loses to an
            // earlier TrySetResult.
            using var registro = ct.Register(() => resposta.TrySetCanceled(ct));
            ScreenInviteResponsePayload decisao;
            try
            {
                decisao = await resposta.Task;
            }
            catch (OperationCanceledException)
            {
                // Sem resposta: o convite é retirado.
                if (Guid.TryParse(convite.ScreenId, out var idDoRecado))
                    servidor.RevokeScreenInvite(idDoRecado);
                return ResultadoDoConvite.SemResposta;
            }
            if (decisao.Accepted)
                return ResultadoDoConvite.Aceito;
            // A decline reason other than Conflict or Incompatible, including an unknown one,
            // becomes Recusado.
            return decisao.Reason switch
            {
                ScreenInviteDeclineReason.Conflict =>
                    ResultadoDoConvite.Ocupado,
                ScreenInviteDeclineReason.Incompatible =>
                    ResultadoDoConvite.Desatualizado,
                _ => ResultadoDoConvite.Recusado,
            };
        }
        finally
        {
            servidor.ScreenInviteResponded -= OnInvite;
            Host.Event -= OnEvento;
        }
    }

    public void Dispose()
    {
        // Detém o host primeiro, esperando até dois segundos.
        try
        {
            // The wait is capped at two seconds so that closing the app cannot hang on a host that
            // does not stop; a timeout goes on to dispose the rest without an error.
            Host.ShutdownAsync().Wait(TimeSpan.FromSeconds(2));
        }
        catch (Exception e)
        {
            Diagnostico.Escrever("screen: saída do motor: " + e.Message);
        }
        (_pecas.Ambiente as IDisposable)?.Dispose();
        _fonte.Dispose();
    }
}

/// <summary>As peças do Windows, que o ensaio da inicialização substitui.</summary>
internal sealed class PecasDoMotor
{
    public required FonteDeMonitor Fonte { get; init; }
    public required IFabricaDeVideo Video { get; init; }
    public required IInputInjector Injetor { get; init; }
    public required IAmbienteDoPc Ambiente { get; init; }
    public required RegistroDoScreen Registro { get; init; }
    public required Func<(IReadOnlyList<string>, IReadOnlyList<string>)> Codificadores { get; init; }
    public required Func<string> PastaDoDiagnostico { get; init; }
    public string? PastaDosLogs { get; init; }
    public string? ArquivoDeRetomadas { get; init; }

    [SupportedOSPlatform("windows")]
    public static PecasDoMotor DoWindows()
    {
        var registro = new RegistroDoScreen(RegistroDoScreen.PastaPadrao);
        // O que o toque relata vai para o registro do screen.
        var injetor = new InjetorDeToque(new DestinoSendInput(), 3);
        injetor.Diagnostico += t => registro.Registrar("toque: " + t);
        return new PecasDoMotor
        {
            Fonte = FonteDeMonitor.DoWindows(),
            Video = new FabricaDeVideoDoWindows(registro.Registrar),
            Injetor = injetor,
            Ambiente = new AmbienteWindows(),
            Registro = registro,
            Codificadores = () => CodificadorMf.Listar(),
            PastaDoDiagnostico = PastaDeDownloads,
            PastaDosLogs = RegistroDoScreen.PastaPadrao,
            ArquivoDeRetomadas = RetomadasPersistidas.CaminhoPadrao,
        };
    }

    private static string PastaDeDownloads()
    {
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var downloads = System.IO.Path.Combine(profile, "Downloads");
        // When the profile has no Downloads folder, the bundle goes to the desktop.
        return System.IO.Directory.Exists(downloads) ? downloads : Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
    }
}

/// <summary>
/// Os outros monitores do PC para o host, preferindo a saída lembrada nos
/// ajustes e avisando quando ela muda.
/// </summary>
internal sealed class MonitoresDaEscolha : IVirtualDisplays
{
    private readonly OutroMonitorDoPc _base;
    private FonteDeMonitor _fonte;
    private ScreenAjustes _ajustes;
    private Action<string, string> _aoTrocar;
    public MonitoresDaEscolha(FonteDeMonitor fonte, ScreenAjustes ajustes, Action<string, string> aoTrocar)
    {
        _fonte = fonte; _ajustes = ajustes; _aoTrocar = aoTrocar;
        _base = new OutroMonitorDoPc(_fonte);
    }

    public DriverState State => _base.State;

    public async Task<IVirtualMonitor> CreateAsync(MonitorSpec spec, CancellationToken ct)
    {
        // A saída lembrada: pelo nome do GDI e pelo nome da tela, depois por
        // um só deles.
        if (_ajustes.Monitor is { } lembrado)
        {
            // The strongest match comes first: both the GDI name and the screen name; then the GDI
            // name alone; then the screen name alone. With no match the source keeps its own
            // choice.
            var escolhida = _fonte.Outras.FirstOrDefault(s => string.Equals(s.GdiName, lembrado.GdiName, StringComparison.OrdinalIgnoreCase) && string.Equals(s.Nome, lembrado.Nome, StringComparison.Ordinal))
                ?? _fonte.Outras.FirstOrDefault(s => string.Equals(s.GdiName, lembrado.GdiName, StringComparison.OrdinalIgnoreCase))
                ?? _fonte.Outras.FirstOrDefault(s => string.Equals(s.Nome, lembrado.Nome, StringComparison.Ordinal));
            if (escolhida is not null)
                _fonte.Escolher(spec.DeviceId, escolhida);
        }
        var monitor = await _base.CreateAsync(spec, ct).ConfigureAwait(false);
        // Uma troca de saída ou de tamanho e lugar do monitor é avisada a quem
        // refaz a sessão.
        if (monitor is MonitorExistente outro)
        {
            // Both events lead to a reconnect of the same device, differing only in the reason
            // text; other monitor types raise nothing here.
            outro.Trocou += _ => _aoTrocar(spec.DeviceId, "o outro monitor do PC mudou");
            outro.BoundsChanged += () => _aoTrocar(spec.DeviceId, "o outro monitor do PC mudou de tamanho ou de lugar");
        }
        return monitor;
    }
}
