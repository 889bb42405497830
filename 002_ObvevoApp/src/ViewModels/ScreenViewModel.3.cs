using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Obvevo.Core;
using Obvevo.Core.Screen.Api;
using Obvevo.Core.Screen.Protocol;
using Obvevo.Screen.MonitorVirtual;

namespace Obvevo.App.ViewModels;

/// <summary>Estado da tela do monitor no tablet: tablets conectados, monitores do PC, monitor virtual e o
/// pedido de consentimento, que é recusado sozinho depois de 60 s.</summary>
public sealed partial class ScreenViewModel : ObservableObject, IScreenUi, IScreenPreferencias, IDisposable
{
    /// <summary>
    /// After this long without an answer, the request is refused by the timer in AskConsentAsync.
    /// </summary>
    public static readonly TimeSpan PrazoDoConsentimento = TimeSpan.FromSeconds(60);

    /// <summary>Quanto o convite ao tablet espera pela resposta.</summary>
    public static readonly TimeSpan PrazoDoConvite = TimeSpan.FromSeconds(70);

    /// <summary>Intervalo entre as procuras do monitor novo depois de pôr o Windows em Estender.</summary>
    public static readonly TimeSpan IntervaloDoMonitorNovo = TimeSpan.FromMilliseconds(500);

    /// <summary>Quantas vezes o app procura o monitor do driver antes de ficar com uma saída sem modelo:
    /// 30 × 500 ms = 15 s.</summary>
    public const int TentativasDoMonitorNovo = 30;

    /// <summary>Um pedido de consentimento em curso: quem pediu, o modo, o prazo e a resposta.</summary>
    private sealed class PedidoDeConsentimento(PeerInfo peer, ScreenMode modo, DateTimeOffset vence)
    {
        public PeerInfo Peer { get; } = peer;
        public ScreenMode Modo { get; } = modo;
        public DateTimeOffset Vence { get; } = vence;
        /// <summary>
        /// RunContinuationsAsynchronously matters because TrySetResult is called from the timer,
        /// from the cancellation callback or from the UI thread. With it, the caller awaiting the
        /// answer never resumes inside Responder, so it never runs while those threads are still in
        /// the middle of their work.
        /// </summary>
        public TaskCompletionSource<ConsentAnswer> Resposta { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        public ITimer? Prazo { get; set; }
        public CancellationTokenRegistration Cancelamento { get; set; }
        public bool Respondido { get; set; }
    }

    private readonly ScreenAjustes _ajustes;
    private readonly ISaidasDeVideo _saidas;
    private readonly Func<IReadOnlyList<ScreenTabletItem>> _tablets;
    private readonly Func<bool> _licencaValida;
    private readonly Action<Action> _naUi;
    private readonly TimeProvider _tempo;

    private readonly Lock _trava = new();
    private readonly HashSet<string> _adaptadorPendente = new(StringComparer.Ordinal);
    private readonly HashSet<string> _adaptadorMostrado = new(StringComparer.Ordinal);

    // Há no máximo um pedido por vez: o segundo recebe recusa automática e o primeiro diálogo não some
    // embaixo dele.
    private PedidoDeConsentimento? _pedido;
    private ITimer? _relogio;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(EstaLivre), nameof(EmUso), nameof(Pausado),
        nameof(AguardandoConsentimento), nameof(PodeTrazerJanelas), nameof(PodeConvidar))]
    private ScreenPhase _fase = new ScreenPhase.Idle();
    [ObservableProperty] private string _linhaDeEstado = ScreenTextos.T("Usar o tablet como monitor");
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TemMensagem))] private string _mensagem = string.Empty;
    [ObservableProperty] private bool _licencaAcabou;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PodeConvidar))] private bool _convidando;

    public ScreenViewModel(ScreenAjustes ajustes, ISaidasDeVideo saidas, Func<IReadOnlyList<ScreenTabletItem>> tablets,
        Func<bool> licencaValida, Action<Action> naUi, TimeProvider? tempo = null)
    {
        _ajustes = ajustes;
        _saidas = saidas;
        _tablets = tablets;
        _licencaValida = licencaValida;
        _naUi = naUi;
        _tempo = tempo ?? TimeProvider.System;
        Atualizar();
    }

    public ScreenRotulos R { get; } = new();

    public Func<string, ScreenMode, CancellationToken, Task<ResultadoDoConvite>>? Convidar { get; set; }
    public Action? Desconectar { get; set; }
    public Action<string>? ModoMudou { get; set; }
    public Action<bool>? ToqueMudou { get; set; }
    public Func<Task<string?>>? GerarDiagnostico { get; set; }

    public event Action<ScreenAviso>? AvisoPedido;

    public bool TemMensagem => Mensagem.Length > 0;

    /// <summary>Os tablets conectados para oferecer o monitor: nenhum (o usuário abre o Obvevo no
    /// tablet), um (o botão grande) ou vários (o botão grande vira um por tablet).</summary>
    public ObservableCollection<ScreenTabletItem> Tablets { get; } = new();

    /// <summary>Se a fase atual deixa chamar um tablet agora; o texto completo sai de LinhaDeEstado.</summary>
    public bool EstaLivre => Fase is ScreenPhase.Idle or ScreenPhase.Failed;

    /// <summary>Há uma sessão do monitor em andamento ou preparando.</summary>
    public bool EmUso => Fase is ScreenPhase.Preparing or ScreenPhase.Streaming or ScreenPhase.Paused or ScreenPhase.Locked;

    public bool Pausado => Fase is ScreenPhase.Paused;
    public bool AguardandoConsentimento => Fase is ScreenPhase.AwaitingConsent;

    /// <summary>A sessão da fase atual, se ela tem uma.</summary>
    public ScreenSessionInfo? Sessao => Fase switch
    {
        ScreenPhase.AwaitingConsent a => a.Info,
        ScreenPhase.Preparing p => p.Info,
        ScreenPhase.Streaming s => s.Info,
        ScreenPhase.Paused p => p.Info,
        ScreenPhase.Locked l => l.Info,
        _ => null,
    };

    /// <summary>O nome do único tablet conectado, na frase grande de oferta. Enquanto houver mais de um,
    /// aparece no "Usar no ..." de cada um em Tablets.</summary>
    public string NomeDoTablet => Tablets.Count == 1 ? Tablets[0].DisplayName : string.Empty;

    /// <summary>Dá para chamar um tablet agora: está livre e há um tablet conectado para chamar.</summary>
    public bool PodeConvidar => EstaLivre && !Convidando && Tablets.Count > 0;

    public bool NenhumTablet => Tablets.Count == 0;
    public bool UmTablet => Tablets.Count == 1;
    public bool VariosTablets => Tablets.Count > 1;

    // ── Monitor lembrado por tablet (arquitetura seção 11.1) ───────────────────────────────────

    /// <summary>O tablet em foco: o da sessão do monitor, se há uma; sem sessão, nenhum.</summary>
    private string? TabletEmFoco => Sessao?.DeviceId;

    /// <summary>O que vale para o tablet em foco agora: a escolha gravada dele, o modo da sessão (se o pedido
    /// veio de fora e o cartão ainda não voltou para este app) ou o padrão.</summary>
    public EscolhaDeModo ModoAtual =>
        _ajustes.ModoDe(TabletEmFoco) ?? ModoDaSessao ?? EscolhaDeModo.OutroMonitor;

    /// <summary>O modo que a sessão atual está usando, para o cartão acompanhar um pedido vindo de fora.</summary>
    private EscolhaDeModo? ModoDaSessao => Sessao?.Mode switch
    {
        ScreenMode.Espelhar => EscolhaDeModo.Espelhar,
        ScreenMode.OutroMonitor => EscolhaDeModo.OutroMonitor,
        _ => null,
    };

    public bool ModoEspelhar
    {
        // The mode falls back from the stored choice to the session mode and then to OutroMonitor,
        // so exactly one of the two radio properties is true.
        get => ModoAtual == EscolhaDeModo.Espelhar;
        // O RadioButton também avisa quando desliga: só o que liga conta.
        set { if (value) EscolherModo(EscolhaDeModo.Espelhar); }
    }

    public bool ModoOutroMonitor
    {
        get => ModoAtual == EscolhaDeModo.OutroMonitor;
        set { if (value) EscolherModo(EscolhaDeModo.OutroMonitor); }
    }

    // ── Os monitores do PC para estender, e o que cada um carrega (arquitetura seção 11.3/11.4) ──

    /// <summary>Os monitores que o tablet pode estender, na ordem de ResolucaoDoMonitor.Outros.</summary>
    public ObservableCollection<ScreenMonitorItem> Monitores { get; } = new();
    public bool TemOutroMonitor => Monitores.Count > 0;
    public bool VariosMonitores => Monitores.Count > 1;

    /// <summary>O monitor que o tablet estende, escolhido entre Monitores pelo monitor lembrado.</summary>
    public ScreenMonitorItem? MonitorEscolhido
    {
        get
        {
            // The chosen output is mapped back to its item by reference. If Escolher returned an
            // instance that is not in the list, no monitor would count as chosen.
            var saida = ResolucaoDoMonitor.Escolher(Monitores.Select(m => m.Saida).ToList(), _ajustes.Monitor);
            return saida == null ? null : Monitores.FirstOrDefault(m => ReferenceEquals(m.Saida, saida));
        }
        // O RadioButton dispara o setter dos dois lados, como em todas as outras escolhas desta tela.
        set
        {
            // This ignores the RadioButton being unchecked, which arrives as null or the current
            // item, and a selection of the monitor that is already chosen. Without it, each of
            // those would rewrite the setting and notify the host again.
            if (value == null || ReferenceEquals(value, MonitorEscolhido)) return;
            _ajustes.Monitor = new MonitorLembrado(value.Saida.GdiName, value.Saida.Nome);
            OnPropertyChanged(nameof(MonitorEscolhido));
            OnPropertyChanged(nameof(NomeDoOutroMonitor));
            OnPropertyChanged(nameof(EstadoDoOutroMonitor));
            // The host is told only when the tablet is extending. In mirror mode the chosen
            // monitor is not in use.
            if (ModoOutroMonitor) AvisarTrocaNoAr();
        }
    }

    public string NomeDoOutroMonitor => MonitorEscolhido?.Rotulo ?? string.Empty;

    public string EstadoDoOutroMonitor => MonitorEscolhido is { } s
        ? ScreenTextos.F("Encontrado: %s", s.Rotulo)
        : ScreenTextos.T("Nenhum outro monitor neste PC");

    /// <summary>Dá para trazer as janelas do outro monitor para a tela principal: há outro monitor e nenhuma
    /// sessão está transmitindo.</summary>
    public bool PodeTrazerJanelas => TemOutroMonitor && Fase is not ScreenPhase.Streaming;


    // ── Monitor virtual (arquitetura seção 11.6): instala o driver da própria base ─────────────

    /// <summary>O driver do ajudante, na aplicação; null fora dela (testes). A disponibilidade dele neste PC
    /// diz o padrão dos dois fluxos.</summary>
    public IMonitorVirtual? MonitorVirtual
    {
        get => _monitorVirtual;
        set { _monitorVirtual = value; AtualizarMonitorVirtual(); }
    }
    private IMonitorVirtual? _monitorVirtual;
    private EstadoDoMonitorVirtual _estadoDoMonitorVirtual;

    /// <summary>O resultado da última criação ou remoção, lembrado entre uma atualização e outra: virar o
    /// modo para "outro monitor" atualiza a tela inteira, e o "Monitor virtual removido" que o usuário acabou
    /// de ler não podia sumir na volta.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TemMensagemDoMonitorVirtual))]
    private string _mensagemDoMonitorVirtual = string.Empty;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(PodeCriarMonitorVirtual), nameof(PodeRemoverMonitorVirtual))]
    private bool _trabalhandoNoMonitorVirtual;

    public bool TemMensagemDoMonitorVirtual => MensagemDoMonitorVirtual.Length > 0;

    /// <summary>Sempre há a frase do adaptador quando não há monitor ligado; abaixo dela, os dois fluxos:
    /// só o que dá para fazer neste PC (ninguém instala o driver em PC gerenciado nem precisa de adaptador
    /// se o Windows já aceita o que o app instala).</summary>
    public bool MostrarFraseDoAdaptador => ModoOutroMonitor && !TemOutroMonitor;

    /// <summary>
    /// Without the helper, which is the case in tests, the offer is evaluated as if the driver
    /// could not be created on this PC.
    /// </summary>
    public bool OfereceMonitorVirtual =>
        OfertaDoMonitorVirtual.PodeOferecer(MonitorVirtual?.PodeCriarNestePc ?? false, TemOutroMonitor);

    public bool MostrarCriarMonitorVirtual => MostrarFraseDoAdaptador && OfereceMonitorVirtual;
    public bool PodeCriarMonitorVirtual => OfereceMonitorVirtual && !TrabalhandoNoMonitorVirtual;

    public bool MostrarRemoverMonitorVirtual =>
        _estadoDoMonitorVirtual is EstadoDoMonitorVirtual.Pronto or EstadoDoMonitorVirtual.PedeReinicio;
    public bool PodeRemoverMonitorVirtual => MostrarRemoverMonitorVirtual && !TrabalhandoNoMonitorVirtual;

    public bool ToqueLigado
    {
        get => _ajustes.ToqueLigado;
        set
        {
            if (value == _ajustes.ToqueLigado) return;
            _ajustes.ToqueLigado = value;
            OnPropertyChanged(nameof(ToqueLigado));
            ToqueMudou?.Invoke(value);
        }
    }

    /// <summary>Aplica uma fase vinda da thread da rede, passando pela fila da UI.</summary>
    public void Publish(ScreenPhase phase) => _naUi(() => AplicarFase(phase));

    /// <summary>Eventos do host: fase, recusa por ocupado, auditoria, log e resumo da sessão.</summary>
    public void AoEventoDoHost(ScreenEvent evento)
    {
        switch (evento)
        {
            case ScreenEvent.Phase f:
                Publish(f.Value);
                break;

            case ScreenEvent.RefusedBusy recusa:
                _naUi(() => AvisoPedido?.Invoke(new ScreenAviso(
                    TipoDeAviso.Ocupado,
                    ScreenTextos.F("O PC já está usando %s como monitor", recusa.ActiveName),
                    ScreenTextos.F("%s está ocupado agora", recusa.DisplayName),
                    null)));
                break;

            case ScreenEvent.Audit(var texto):
                Diagnostico.Escrever($"screen: {texto}");
                break;

            case ScreenEvent.Log(var texto):
                Diagnostico.Escrever($"screen: {texto}");
                break;

            case ScreenEvent.Summary(var r):
                Diagnostico.Escrever($"screen: resumo {r.Info.DisplayName} {r.Width}x{r.Height} {r.Fps} qps, {r.DurationSeconds:0} s, {r.EndReason}");
                // O resumo da sessão traz o tamanho do tablet; o monitor virtual é criado com ele.
                var resolucao = new TamanhoDoTablet(r.Width, r.Height);
                // Only a plausible size is kept. Otherwise the last good tablet size stays as the
                // size for the virtual monitor.
                if (resolucao.Plausivel) _ajustes.TamanhoDoTablet = resolucao;
                break;
        }
    }

    private void AplicarFase(ScreenPhase fase)
    {
        // Estender indisponível: só o aviso do adaptador, sem mudar a fase.
        if (fase is ScreenPhase.Failed { Failure: ScreenFailure.ExtendUnavailable ext })
        {
            MostrarAvisoDoAdaptador(ext.DeviceId ?? Sessao?.DeviceId ?? string.Empty);
            return;
        }

        // These are read before Fase changes, so that the comparison below can detect a change of
        // tablet or mode.
        var deviceId = Sessao?.DeviceId;
        var modo = Sessao?.Mode;

        Fase = fase;
        // A new session clears the old message, including the "Chamando …" text that an accepted
        // invite leaves in place.
        if (fase is ScreenPhase.Preparing or ScreenPhase.Streaming) Mensagem = string.Empty;

        if (fase is ScreenPhase.Streaming { Info: { Mode: ScreenMode.Espelhar } info })
        {
            bool pendente;
            // Remove under the lock pairs with the Add in Resolver, which runs on the network
            // thread. The pending warning is shown only once, on the first mirrored Streaming
            // phase for that device.
            using (_trava.EnterScope()) pendente = _adaptadorPendente.Remove(info.DeviceId);
            if (pendente) MostrarAvisoDoAdaptador(info.DeviceId);
        }

        if (fase is ScreenPhase.Paused { Reason: ScreenPauseReason.NoOutroMonitor })
            AvisoPedido?.Invoke(new ScreenAviso(
                TipoDeAviso.Pausado,
                ScreenTextos.T("Monitor do tablet pausado"),
                ScreenTextos.T("O tablet pode voltar em até 60 s sem pedir de novo."),
                ScreenTextos.T("Encerrar agora")));

        if (fase is ScreenPhase.Failed { Failure: ScreenFailure.Busy busy })
            AvisoPedido?.Invoke(new ScreenAviso(
                TipoDeAviso.Ocupado,
                ScreenTextos.F("O PC já está usando %s como monitor", busy.DisplayName),
                string.Empty,
                null));

        if (fase is ScreenPhase.Failed { Failure: ScreenFailure.Internal interno })
            Diagnostico.Escrever($"screen: falha interna: {interno.Text}");

        // A sessão mudou de tablet ou de modo: o cartão do modo acompanha.
        if (deviceId != Sessao?.DeviceId || modo != Sessao?.Mode)
            NotificarModo();

        AtualizarRelogio();
        AtualizarLinha();
    }

    private void MostrarAvisoDoAdaptador(string deviceId)
    {
        bool primeiraVez;
        // HashSet.Add returns false for a device that already saw the warning. The adapter warning
        // therefore appears at most once per device while this view model lives.
        using (_trava.EnterScope()) primeiraVez = _adaptadorMostrado.Add(deviceId);
        if (!primeiraVez) return;

        AvisoPedido?.Invoke(new ScreenAviso(
            TipoDeAviso.Adaptador,
            ScreenTextos.T("O tablet está espelhando a tela principal"),
            ScreenTextos.T("Sem outro monitor ligado, o tablet espelha a tela principal. Para estender, ligue um adaptador HDMI “fantasma” (dummy plug): o Windows o vê como um monitor de verdade, sem instalar nada. Depois escolha Usar outro monitor do PC."),
            ScreenTextos.T("Preparar o monitor…")));
    }

    private void AtualizarLinha() => LinhaDeEstado =
        TextoDaFase(Fase, Mensagem, Tablets.Count, _tempo.GetUtcNow());

    public static string TextoDaFase(ScreenPhase fase, string mensagem, int tablets, DateTimeOffset agora) => fase switch
    {
        ScreenPhase.Idle => mensagem.Length > 0
            ? mensagem
            : tablets == 0
                ? ScreenTextos.T("Nenhum tablet conectado")
                : ScreenTextos.T("Usar o tablet como monitor"),
        ScreenPhase.AwaitingConsent c => ScreenTextos.F("%s está esperando a sua resposta", c.Info.DisplayName),
        ScreenPhase.Preparing => ScreenTextos.T("Preparando o monitor…"),
        ScreenPhase.Streaming s => LinhaDaSessao(s.Info),
        ScreenPhase.Paused p => ScreenTextos.F("Monitor pausado. O tablet pode voltar em até %s s",
            Math.Max(0, (int)Math.Ceiling((p.Until - agora).TotalSeconds))),
        ScreenPhase.Locked l => ScreenTextos.F("Monitor: %s · PC bloqueado", l.Info.DisplayName),
        ScreenPhase.Failed failed when mensagem.Length > 0 => mensagem,
        ScreenPhase.Failed failed => TextoDaFalha(failed.Failure),
        _ => ScreenTextos.T("Usar o tablet como monitor"),
    };

    public static string LinhaDaSessao(ScreenSessionInfo info) => info.Transport == ScreenTransportKind.Usb
        ? ScreenTextos.F("Monitor: %s pelo cabo", info.DisplayName)
        : ScreenTextos.F("Monitor: %s pelo Wi-Fi", info.DisplayName);


    public static string TextoDaFalha(ScreenFailure falha) => falha switch
    {
        ScreenFailure.Busy busy => ScreenTextos.F("O PC já está usando %s como monitor", busy.DisplayName),
        ScreenFailure.ExtendUnavailable => ScreenTextos.T("O monitor estendido não está disponível neste PC. O espelho continua disponível."),
        ScreenFailure.TabletOutdated => ScreenTextos.T("Atualize o Obvevo no tablet para usar o monitor"),
        _ => ScreenTextos.T("O monitor parou por um erro. Tente de novo; o diagnóstico tem os detalhes."),
    };

    /// <summary>O que o tablet que pediu deve ver neste PC, já com a escolha lembrada (arquitetura seção 11.1).
    /// Sem outro monitor sai espelho, e o aviso do adaptador fica pendente até a sessão começar.</summary>
    public AlvoDoMonitor Resolver(string deviceId, ScreenMode pedido)
    {
        var alvo = ResolucaoDoMonitor.Resolver(pedido, _ajustes.ModoDe(deviceId), _saidas.Listar(), _ajustes.Monitor);
        if (alvo.SemOutroMonitor)
        {
            using (_trava.EnterScope()) _adaptadorPendente.Add(deviceId);
        }
        Diagnostico.Escrever($"screen: {deviceId} pediu {pedido}, sai {alvo.Modo} em {alvo.Saida?.GdiName ?? "nenhuma saída"}{(alvo.SemOutroMonitor ? " (sem outro monitor: espelho, sem BYE)" : "")}");
        return alvo;
    }

    /// <summary>Relê os tablets conectados e os monitores do PC e avisa a tela de tudo que depende deles.</summary>
    public void Atualizar()
    {
        var conectados = _tablets();
        // The collections are rebuilt only when their contents differ, so a routine refresh does
        // not clear and refill the bound lists.
        if (!Tablets.SequenceEqual(conectados))
        {
            Tablets.Clear();
            foreach (var t in conectados) Tablets.Add(t);
        }

        var outros = ResolucaoDoMonitor.Outros(_saidas.Listar());
        // Monitores wraps each output in a new ScreenMonitorItem. MonitorEscolhido matches items
        // by reference to Saida, so the items must hold the instances returned here.
        if (!outros.SequenceEqual(Monitores.Select(m => m.Saida)))
        {
            Monitores.Clear();
            foreach (var saida in outros) Monitores.Add(new ScreenMonitorItem(saida));
        }

        OnPropertyChanged(nameof(NenhumTablet));
        OnPropertyChanged(nameof(UmTablet));
        OnPropertyChanged(nameof(VariosTablets));
        OnPropertyChanged(nameof(NomeDoTablet));
        OnPropertyChanged(nameof(PodeConvidar));

        OnPropertyChanged(nameof(TemOutroMonitor));
        OnPropertyChanged(nameof(VariosMonitores));
        OnPropertyChanged(nameof(MonitorEscolhido));
        OnPropertyChanged(nameof(NomeDoOutroMonitor));
        OnPropertyChanged(nameof(EstadoDoOutroMonitor));
        OnPropertyChanged(nameof(MostrarFraseDoAdaptador));
        OnPropertyChanged(nameof(PodeTrazerJanelas));

        AtualizarMonitorVirtual();
        AtualizarLinha();
    }

    private void AtualizarMonitorVirtual()
    {
        // With no helper the state reads as Disponivel, so the remove button stays hidden.
        _estadoDoMonitorVirtual = _monitorVirtual?.LerEstado() ?? EstadoDoMonitorVirtual.Disponivel;
        OnPropertyChanged(nameof(MonitorVirtual));
        OnPropertyChanged(nameof(OfereceMonitorVirtual));
        OnPropertyChanged(nameof(MostrarCriarMonitorVirtual));
        OnPropertyChanged(nameof(PodeCriarMonitorVirtual));
        OnPropertyChanged(nameof(MostrarRemoverMonitorVirtual));
        OnPropertyChanged(nameof(PodeRemoverMonitorVirtual));
    }

    // ─── Comandos ────────────────────────────────────────────────────────

    [RelayCommand]
    private async Task UsarTabletAsync(ScreenTabletItem? tablet)
    {
        // A null parameter comes from the large single-tablet button. With zero or several tablets
        // and no argument, nothing happens.
        tablet ??= Tablets.Count == 1 ? Tablets[0] : null;
        if (tablet == null || !EstaLivre || Convidando) return;

        if (!_licencaValida())
        {
            LicencaAcabou = true;
            Mensagem = ScreenTextos.T("A licença do Obvevo acabou");
            return;
        }

        LicencaAcabou = false;
        if (Convidar is null)
        {
            Mensagem = ScreenTextos.T("O monitor não está disponível nesta versão do app.");
            return;
        }

        // Resolver can turn the request into mirroring when there is no other monitor, and in that
        // case it also marks the adapter warning as pending for this tablet.
        var alvo = Resolver(tablet.DeviceId, ScreenMode.OutroMonitor);
        Convidando = true;
        Mensagem = ScreenTextos.F("Chamando %s…", tablet.DisplayName);
        try
        {
            // This timeout goes through _tempo so tests can advance it. At 70 s it is longer than
            // the 60 s the tablet's owner has to answer, so the invite does not give up before the
            // consent deadline.
            using var prazo = new CancellationTokenSource(PrazoDoConvite, _tempo);
            var resultado = await Convidar(tablet.DeviceId, alvo.Modo, prazo.Token);
            Mensagem = resultado switch
            {
                ResultadoDoConvite.Aceito => Mensagem,
                ResultadoDoConvite.Recusado => ScreenTextos.F("%s recusou o convite", tablet.DisplayName),
                ResultadoDoConvite.Ocupado => ScreenTextos.F("%s está ocupado agora", tablet.DisplayName),
                ResultadoDoConvite.Desatualizado => ScreenTextos.T("Atualize o Obvevo no tablet para usar o monitor"),
                _ => ScreenTextos.T("Não foi possível chamar o tablet. Abra o Obvevo nele e tente de novo."),
            };
        }
        catch (Exception ex) when (ex is OperationCanceledException or IOException or InvalidOperationException)
        {
            Diagnostico.Escrever($"screen: convite a {tablet.DisplayName} falhou: {ex.Message}");
            Mensagem = ScreenTextos.T("Não foi possível chamar o tablet. Abra o Obvevo nele e tente de novo.");
        }
        finally
        {
            Convidando = false;
        }
    }

    [RelayCommand]
    private void DesconectarMonitor()
    {
        Diagnostico.Escrever("screen: Desconectar o monitor");
        if (Desconectar is null)
        {
            Mensagem = ScreenTextos.T("O monitor não está disponível nesta versão do app.");
            return;
        }
        Desconectar();
    }

    [RelayCommand]
    private void TrazerJanelas()
    {
        var saidas = _saidas.Listar();
        if (ResolucaoDoMonitor.Principal(saidas) is not { } principal || ResolucaoDoMonitor.OutroMonitor(saidas, _ajustes.Monitor) is not { } outro)
            return;
        var movidas = _saidas.TrazerJanelas(outro, principal);
        Diagnostico.Escrever($"screen: {movidas} janela(s) de {outro.GdiName} para {principal.GdiName}");
    }

    [RelayCommand] private void UsarEspelho() => EscolherModo(EscolhaDeModo.Espelhar);
    [RelayCommand] private void UsarOutroMonitor() => EscolherModo(EscolhaDeModo.OutroMonitor);

    [RelayCommand]
    private void EscolherMonitor(ScreenMonitorItem? monitor)
    {
        if (monitor == null) return;
        MonitorEscolhido = monitor;
        if (!ModoOutroMonitor) EscolherModo(EscolhaDeModo.OutroMonitor);
    }

    private void EscolherModo(EscolhaDeModo modo)
    {
        // This returns early only when the mode is already stored for this tablet. A mode that
        // merely comes from the session or the default is still written, so the choice is
        // remembered.
        if (ModoAtual == modo && _ajustes.ModoDe(TabletEmFoco) is not null) return;
        _ajustes.DefinirModo(TabletEmFoco, modo);
        NotificarModo();
        AvisarTrocaNoAr();
    }

    private void AvisarTrocaNoAr()
    {
        // The host is notified only while a session is in progress and has a tablet. With no
        // session, the stored choice applies to the next session.
        if (TabletEmFoco is { } id && EmUso) ModoMudou?.Invoke(id);
    }

    private void NotificarModo()
    {
        OnPropertyChanged(nameof(ModoAtual));
        OnPropertyChanged(nameof(ModoEspelhar));
        OnPropertyChanged(nameof(ModoOutroMonitor));
        OnPropertyChanged(nameof(MostrarFraseDoAdaptador));
        OnPropertyChanged(nameof(MostrarCriarMonitorVirtual));
    }

    /// <summary>Instala o driver do monitor virtual se preciso, põe o Windows em Estender e espera o monitor
    /// novo aparecer para escolhê-lo para o tablet (arquitetura seção 11.6).</summary>
    [RelayCommand]
    private async Task CriarMonitorVirtualAsync()
    {
        var monitorVirtual = MonitorVirtual;
        if (monitorVirtual == null || TrabalhandoNoMonitorVirtual) return;

        TrabalhandoNoMonitorVirtual = true;
        MensagemDoMonitorVirtual = ScreenTextos.T("Criando o monitor virtual…");

        try
        {
            // The output names are taken before installing, compared case-insensitively. If the
            // driver's monitor never identifies itself, they let the search pick an output that
            // did not exist before.
            var antes = _saidas.Listar().Select(s => s.GdiName).ToHashSet(StringComparer.OrdinalIgnoreCase);

            var estado = monitorVirtual.LerEstado();
            // Pronto and FoiDesligado skip the installation and go straight to Estender.
            // Incompleto is never installed over. Any other state installs the driver using the
            // last tablet size.
            var saida = estado switch
            {
                EstadoDoMonitorVirtual.Pronto => SaidaDoAjudante.IgualAoPedido,
                EstadoDoMonitorVirtual.FoiDesligado => SaidaDoAjudante.JaExisteParaRecuperar,
                EstadoDoMonitorVirtual.Incompleto => SaidaDoAjudante.SemConclusao,
                _ => await monitorVirtual.InstalarAsync(_ajustes.TamanhoDoTablet, CancellationToken.None),
            };
            Diagnostico.Escrever($"screen: criar monitor virtual (estava {estado}): {saida}");

            // Only these two outcomes lead to switching Windows to Estender. Every other outcome
            // just shows its text.
            if (saida is not (SaidaDoAjudante.IgualAoPedido or SaidaDoAjudante.JaExisteParaRecuperar))
            {
                MensagemDoMonitorVirtual = ScreenTextos.T(TextoDaCriacao(saida));
                return;
            }

            var estender = monitorVirtual.Estender();
            Diagnostico.Escrever($"screen: Windows em Estender (SetDisplayConfig = {estender})");
            if (await EsperarMonitorNovoAsync(antes) is not { } novo)
            {
                MensagemDoMonitorVirtual = ScreenTextos.T(saida == SaidaDoAjudante.JaExisteParaRecuperar
                    ? "Este PC já tem o Virtual Display Driver, mas o monitor dele está desligado. Ligue-o no VDD Control ou no Gerenciador de Dispositivos."
                    : "O monitor virtual foi criado, mas o Windows não o ligou. Abra Organizar monitores… e escolha Estender estas telas.");
                return;
            }

            Diagnostico.Escrever($"screen: monitor virtual {novo.GdiName} ({novo.Nome}) escolhido para o tablet");
            _ajustes.Monitor = new MonitorLembrado(novo.GdiName, novo.Nome);
            // Atualizar runs before the mode change so that Monitores already holds the new output
            // when the mode properties are re-read.
            Atualizar();
            if (ModoAtual != EscolhaDeModo.OutroMonitor) EscolherModo(EscolhaDeModo.OutroMonitor);
            else NotificarModo();
            MensagemDoMonitorVirtual = ScreenTextos.T("Monitor virtual criado: o tablet já pode estender a tela.");
        }
        finally
        {
            // This runs even when the installation throws, so the buttons are re-enabled and the
            // driver state is read again.
            TrabalhandoNoMonitorVirtual = false;
            AtualizarMonitorVirtual();
        }
    }

    private async Task<SaidaDeVideo?> EsperarMonitorNovoAsync(IReadOnlySet<string> antes)
    {
        // Listing happens on attempts 0 through 30, which is 31 reads with 30 waits of 500 ms,
        // about 15 s. An output from the driver ends the search at once.
        for (var tentativa = 0; ; tentativa++)
        {
            var outros = ResolucaoDoMonitor.Outros(_saidas.Listar());
            if (outros.FirstOrDefault(s => s.DoVdd) is { } do_driver) return do_driver;
            if (tentativa >= TentativasDoMonitorNovo)
            {
                // After the last attempt, the search falls back to an output with no model report.
                // It prefers one that was not present before the installation, then takes any such
                // output, and returns null when there is none.
                var sem_relatorio = outros.Where(s => s.Modelo == null).ToList();
                return sem_relatorio.FirstOrDefault(s => !antes.Contains(s.GdiName)) ?? sem_relatorio.FirstOrDefault();
            }
            await Task.Delay(IntervaloDoMonitorNovo, _tempo);
        }
    }

    [RelayCommand]
    private async Task RemoverMonitorVirtualAsync()
    {
        var monitorVirtual = MonitorVirtual;
        if (monitorVirtual == null || TrabalhandoNoMonitorVirtual) return;

        TrabalhandoNoMonitorVirtual = true;
        MensagemDoMonitorVirtual = ScreenTextos.T("Removendo o monitor virtual…");
        try
        {
            var saida = await monitorVirtual.RemoverAsync(CancellationToken.None);
            Diagnostico.Escrever($"screen: remover monitor virtual: {saida}");
            MensagemDoMonitorVirtual = ScreenTextos.T(TextoDaRemocao(saida));
        }
        finally
        {
            TrabalhandoNoMonitorVirtual = false;
            // A full refresh is needed here because removing the driver can take an output away
            // from Monitores.
            Atualizar();
        }
    }

    public static string TextoDaCriacao(SaidaDoAjudante saida) => saida switch
    {
        SaidaDoAjudante.IgualAoPedido => "Monitor virtual criado: o tablet já pode estender a tela.",
        SaidaDoAjudante.PrecisaReiniciar => "Reinicie o PC para terminar de criar o monitor virtual.",
        SaidaDoAjudante.JaExisteParaRecuperar => "Este PC já tem o Virtual Display Driver, mas o monitor dele está desligado. Ligue-o no VDD Control ou no Gerenciador de Dispositivos.",
        SaidaDoAjudante.WindowsRecusouDriver => "O Windows deste PC não aceitou o driver do monitor virtual. Para estender, ligue um adaptador HDMI “fantasma” (dummy plug): o Windows o vê como monitor de verdade.",
        SaidaDoAjudante.Recusado => "O monitor virtual não foi criado porque a permissão foi recusada. Tente de novo e responda Sim (e Instalar, se o Windows perguntar).",
        SaidaDoAjudante.ProibidoPelaPolitica => "As regras deste PC não deixam instalar drivers. Peça a quem cuida do PC, ou ligue um adaptador HDMI “fantasma” (dummy plug).",
        SaidaDoAjudante.PacoteAusente or SaidaDoAjudante.PacoteInvalido => "Os arquivos do monitor virtual estão faltando ou danificados. Reinstale o Obvevo e tente de novo.",
        SaidaDoAjudante.SemConclusao => "Este PC tem uma instalação do Virtual Display Driver que não terminou (o dispositivo ficou sem driver), e o Obvevo não mexe no que não instalou. Peça a quem cuida do PC para removê-la no Gerenciador de Dispositivos — o diagnóstico diz qual é — e tente de novo, ou ligue um adaptador HDMI “fantasma” (dummy plug).",
        _ => "Não foi possível criar o monitor virtual; o diagnóstico tem os detalhes. Para estender sem ele, ligue um adaptador HDMI “fantasma” (dummy plug).",
    };

    public static string TextoDaRemocao(SaidaDoAjudante saida) => saida switch
    {
        SaidaDoAjudante.IgualAoPedido or SaidaDoAjudante.NadaAFazer => "Monitor virtual removido.",
        SaidaDoAjudante.PrecisaReiniciar => "Monitor virtual removido. Reinicie o PC para terminar.",
        SaidaDoAjudante.Recusado => "O monitor virtual continua: a permissão foi recusada.",
        _ => "Não foi possível remover o monitor virtual; o diagnóstico tem os detalhes.",
    };

    /// <summary>Abre Configurações > Vídeo (ms-settings) para o usuário organizar os monitores.</summary>
    [RelayCommand]
    private void OrganizarMonitores()
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ms-settings:display") { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            Diagnostico.Escrever($"screen: não abriu ms-settings:display: {ex.Message}");
        }
    }

    [RelayCommand]
    private void Preparar()
    {
        Atualizar();
        PrepararPedido?.Invoke();
    }

    [RelayCommand]
    private void AbrirAjustes() => AjustesPedidos?.Invoke();

    public event Action? PrepararPedido;
    public event Action? AjustesPedidos;

    /// <summary>Grava o diagnóstico do monitor e mostra onde ele ficou.</summary>
    [RelayCommand]
    private async Task GerarDiagnosticoAsync()
    {
        if (GerarDiagnostico is null)
        {
            Mensagem = ScreenTextos.T("O diagnóstico do monitor ainda não está disponível nesta versão do app.");
            return;
        }
        var caminho = await GerarDiagnostico();
        Mensagem = caminho is null
            ? ScreenTextos.T("O monitor parou por um erro. Tente de novo; o diagnóstico tem os detalhes.")
            : ScreenTextos.F("Diagnóstico gravado em %s", caminho);
    }

    /// <summary>Licença válida de novo depois de ter acabado: o estado e a mensagem dela saem juntos.</summary>
    public void LicencaMudou(bool valida)
    {
        if (valida && LicencaAcabou)
        {
            LicencaAcabou = false;
            // Only the license message is cleared. Any other message that replaced it is left
            // alone.
            if (Mensagem == ScreenTextos.T("A licença do Obvevo acabou")) Mensagem = string.Empty;
        }
    }

    partial void OnFaseChanged(ScreenPhase value) => OnPropertyChanged(nameof(Sessao));

    partial void OnMensagemChanged(string value) => AtualizarLinha();

    // ─── Consentimento (arquitetura seção 9.7) ───────────────────────────

    [ObservableProperty] private string _consentimentoTitulo = string.Empty;
    [ObservableProperty] private string _consentimentoCorpo = string.Empty;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TemConsentimentoMonitor))]
    private string _consentimentoMonitor = string.Empty;
    [ObservableProperty] private string _consentimentoDeviceId = string.Empty;
    [ObservableProperty] private string _consentimentoPrazo = string.Empty;
    [ObservableProperty] private bool _consentimentoEspelho;

    public bool TemConsentimentoMonitor => ConsentimentoMonitor.Length > 0;

    public bool TemPedidoDeConsentimento
    {
        get { using (_trava.EnterScope()) return _pedido is not null; }
    }

    public event Action? ConsentimentoPedido;
    public event Action? ConsentimentoEncerrado;

    /// <summary>Chamado na thread da rede: guarda o pedido, publica na UI e espera a resposta com seu próprio
    /// contador. Havendo um pedido em curso, recusa sem mostrar nada: dois diálogos empilhados num PC parado
    /// ninguém fecha.</summary>
    public Task<ConsentAnswer> AskConsentAsync(PeerInfo peer, ScreenMode mode, CancellationToken ct)
    {
        PedidoDeConsentimento pedido;
        using (_trava.EnterScope())
        {
            // At most one request at a time. The check and the store happen in the same lock, so
            // two simultaneous requests cannot both see _pedido as null.
            if (_pedido is not null)
            {
                Diagnostico.Escrever($"screen: PC20 de {peer.DisplayName} recusado, já há um na tela");
                return Task.FromResult(ConsentAnswer.No);
            }
            // Vence uses the same TimeProvider as the timer, so the countdown in Tique and the
            // automatic refusal agree. For example, a request at 10:00:00 expires at 10:01:00.
            pedido = new PedidoDeConsentimento(peer, mode, _tempo.GetUtcNow() + PrazoDoConsentimento);
            _pedido = pedido;
        }

        // The timer fires once, with an infinite period, PrazoDoConsentimento after creation. It
        // is created outside the lock because its callback, Responder, takes the same lock.
        pedido.Prazo = _tempo.CreateTimer(_ => Responder(pedido, ConsentAnswer.No, "prazo de 60 s"),
                                          null, PrazoDoConsentimento, Timeout.InfiniteTimeSpan);
        // If ct is already cancelled, Register runs the callback at once on this thread, so the
        // request can be answered before the UI lambda below runs. That is why the lambda checks
        // Respondido.
        pedido.Cancelamento = ct.Register(() => Responder(pedido, ConsentAnswer.No, "o tablet desistiu"));

        // The target monitor name is read here on the network thread, before the UI lambda, so the
        // dialog shows the output that was current when the request arrived.
        var destino = mode == ScreenMode.OutroMonitor ? ResolucaoDoMonitor.OutroMonitor(_saidas.Listar(), _ajustes.Monitor)?.Nome : null;
        var monitor = destino == null ? string.Empty : ScreenTextos.F("Monitor: %s", destino);

        _naUi(() =>
        {
            ConsentimentoEspelho = mode == ScreenMode.Espelhar;
            ConsentimentoTitulo = mode == ScreenMode.Espelhar
                ? ScreenTextos.F("%s quer espelhar a tela principal deste PC", peer.DisplayName)
                : ScreenTextos.F("%s quer ser monitor deste PC", peer.DisplayName);
            ConsentimentoCorpo = ScreenTextos.T(mode == ScreenMode.Espelhar
                ? "Ele vai mostrar tudo o que aparece na tela do PC e, com o toque ligado, poderá mover o cursor e clicar em qualquer lugar."
                : "Ele vai mostrar o que estiver nesse monitor e, com o toque ligado, poderá mover o cursor e clicar.");
            ConsentimentoMonitor = monitor;
            ConsentimentoDeviceId = peer.DeviceId;
            AtualizarRelogio();
            OnPropertyChanged(nameof(TemPedidoDeConsentimento));
            // Respondido antes de a UI chegar aqui (prazo ou desistência do tablet): o diálogo não abre.
            if (pedido.Respondido) return;
            ConsentimentoPedido?.Invoke();
        });
        Diagnostico.Escrever($"screen: PC20 para {peer.DisplayName} ({peer.DeviceId}), modo {mode}");
        return pedido.Resposta.Task;
    }

    [RelayCommand] private void Permitir() => ResponderAtual(ConsentAnswer.Yes, "Permitir");
    [RelayCommand] private void Recusar() => ResponderAtual(ConsentAnswer.No, "Recusar");

    public void JanelaDeConsentimentoFechada() => ResponderAtual(ConsentAnswer.No, "janela fechada");

    private void ResponderAtual(ConsentAnswer resposta, string como)
    {
        PedidoDeConsentimento? pedido;
        using (_trava.EnterScope()) pedido = _pedido;
        if (pedido is not null) Responder(pedido, resposta, como);
    }

    private void Responder(PedidoDeConsentimento pedido, ConsentAnswer resposta, string como)
    {
        using (_trava.EnterScope())
        {
            // Timer, cancellation, Permitir, Recusar, window close and Dispose can all race to
            // answer. Only the first one under the lock gets through, and the rest return here
            // without touching the TaskCompletionSource or the registrations.
            if (pedido.Respondido) return;
            pedido.Respondido = true;
            // Compared by reference so that a late answer to an old request cannot clear a newer
            // request that took its place.
            if (ReferenceEquals(_pedido, pedido)) _pedido = null;
        }

        // Prazo is null-conditional because it is assigned only after the request is already
        // stored in _pedido.
        pedido.Prazo?.Dispose();
        pedido.Cancelamento.Dispose();
        Diagnostico.Escrever($"screen: PC20 de {pedido.Peer.DisplayName}: {resposta} ({como})");
        // RunContinuationsAsynchronously: quem pediu continua numa thread da biblioteca, não na da UI.
        pedido.Resposta.TrySetResult(resposta);
        // Only the UI-bound state and events go through the UI queue. The answer itself has
        // already been set above, so the network side does not wait for the UI.
        _naUi(() =>
        {
            OnPropertyChanged(nameof(TemPedidoDeConsentimento));
            AtualizarRelogio();
            ConsentimentoEncerrado?.Invoke();
        });
    }

    private void AtualizarRelogio()
    {
        // The clock runs only while a consent request is open or the session is paused. Both
        // countdowns share this one timer, which is disposed once neither applies.
        var ligado = TemPedidoDeConsentimento || Fase is ScreenPhase.Paused;
        if (ligado && _relogio is null)
            _relogio = _tempo.CreateTimer(_ => _naUi(Tique), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        else if (!ligado && _relogio is not null)
        {
            _relogio.Dispose();
            _relogio = null;
        }
        // The first tick runs right away, so the countdown text is correct without waiting one
        // second.
        Tique();
    }

    private void Tique()
    {
        PedidoDeConsentimento? pedido;
        using (_trava.EnterScope()) pedido = _pedido;
        if (pedido is not null)
        {
            var restam = Math.Max(0, (int)Math.Ceiling((pedido.Vence - _tempo.GetUtcNow()).TotalSeconds));
            ConsentimentoPrazo = ScreenTextos.F("Sem resposta em %s s, o pedido é recusado.", restam);
        }
        // A paused line shows seconds left, so it is recomputed on every tick.
        if (Fase is ScreenPhase.Paused) AtualizarLinha();
    }

    /// <summary>Para o relógio e recusa o pedido que estiver na tela.</summary>
    public void Dispose()
    {
        _relogio?.Dispose();
        // Closing refuses any open request, so the network side waiting on AskConsentAsync
        // receives an answer instead of waiting forever.
        ResponderAtual(ConsentAnswer.No, "app fechando");
    }
}
