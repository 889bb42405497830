/*
 * Drives the main window: it builds the device identity, trust store, control server, screen
 * engine, clipboard sync, peer links, mDNS discovery and license service, wires their events, and
 * turns them into observable properties and collections bound by the view. Server, discovery and
 * link callbacks can arrive off the UI thread, so each one posts its work through
 * Dispatcher.UIThread.Post before touching collections or properties. A single Screen value picks
 * the curtain panel shown (devices, pairing, offer, send or mirror target, license), and changing
 * it raises the Showing flags plus DecisionNeeded or DecisionEnded. Transfers move from Active
 * into Recent, which is capped at five entries, and license checks gate sending, receiving,
 * mirroring and the screen feature.
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Obvevo.Core.Clipboard;
using Obvevo.Core.Discovery;
using Obvevo.Core.Identity;
using Obvevo.Core.Licensing;
using Obvevo.Core.Pairing;
using Obvevo.Core.Protocol;
using Obvevo.Mirror;
using Obvevo.Core.Settings;
using Obvevo.Core.Transfers;
using Obvevo.Core.Transport;
using Obvevo.Screen;
using Obvevo.Core.Screen.Host;
using Obvevo.Core.Screen.Api;
using Obvevo.Core.Screen.Policy;
using Obvevo.Core.Screen.Dirty;
using Obvevo.Core.Screen.OpenGl;
using Avalonia.Media.Imaging;

namespace Obvevo.App.ViewModels;

public partial class MainViewModel : ViewModelBase, IDisposable
{
    private readonly MdnsDiscovery _descoberta;
    private readonly DeviceIdentity _identidade;
    private readonly TrustStore _confianca;
    private readonly ControlServer _servidor;
    private readonly DispatcherTimer _relogio;
    /// <summary>
    /// Local IPv4 address, found once in the constructor by EnderecoLocal; when it is null Anunciar
    /// advertises nothing and StartPairing passes a null address string into the invitation.
    /// </summary>
    private readonly System.Net.IPAddress? _endereco;
    private readonly PairRequester _pedidor;
    private readonly PeerLink _ligacoes;
    /// <summary>
    /// Created only on Windows; on other systems it stays null, and both of its uses (start and
    /// dispose) go through the null-conditional operator.
    /// </summary>
    private readonly ClipboardUniversal? _clipboard;
    /// <summary>
    /// The QR invitation on display: StartPairing sets it, CancelPairing and AoParear clear it, and
    /// AtualizarPrazo reads it on every timer tick to compute the remaining time.
    /// </summary>
    private PairingInvitation? _convite;
    /// <summary>
    /// Incoming pairing request that waits for the user's choice; AcceptPairing, DeclinePairing and
    /// a completed pairing in AoParear all reset it to null.
    /// </summary>
    private PendingPairRequest? _pedido;
    private readonly LicenseService _licenca;
    [ObservableProperty] private string _status = "procurando aparelhos na rede…";
    [ObservableProperty] private string _identityLine = string.Empty;
    /// <summary>
    /// Starts on Devices, the state with no pending decision; every assignment goes through
    /// OnScreenChanged at the end of the class.
    /// </summary>
    [ObservableProperty] private CurtainScreen _screen = CurtainScreen.Devices;
    [ObservableProperty] private Bitmap? _qrImage;
    [ObservableProperty] private string _pairingExpiry = string.Empty;
    [ObservableProperty] private OfferItem? _currentOffer;
    /// <summary>
    /// Cap on Recent: after each insertion at index 0 the entries at the end are removed until at
    /// most five remain, so with five entries a finished transfer carrying two receipts briefly
    /// makes seven and the two oldest are dropped.
    /// </summary>
    private const int TetoDeRecentes = 5;
    [ObservableProperty] private string _pairCode = string.Empty;
    [ObservableProperty] private string _pairPeerName = string.Empty;
    [ObservableProperty] private string _pairStatus = string.Empty;

    internal PairingInvitation? ConviteAtual => _convite;
    public AppSettings Settings { get; }
    public bool ShowingSendTo => Screen == CurtainScreen.SendTo;
    public bool ShowingMirrorTo => Screen == CurtainScreen.MirrorTo;
    public bool ShowingLicense => Screen == CurtainScreen.License;
    public bool ShowingDevices => Screen == CurtainScreen.Devices;
    public bool ShowingPairing => Screen == CurtainScreen.Pairing;
    public bool ShowingOffer => Screen == CurtainScreen.Offer;
    public bool ShowingPairingOut => Screen == CurtainScreen.PairingOut;
    public bool ShowingPairingIn => Screen == CurtainScreen.PairingIn;
    /// <summary>
    /// Read live from the server's peer list, so the binding only refreshes when NotificarEnvio
    /// raises the change after a connection event.
    /// </summary>
    public bool CanSend => _servidor.ConnectedPeers.Count > 0;
    public string SendTitle => CanSend ? "Arraste arquivos aqui" : "Pronto para receber";
    public string SendHint => CanSend ? "ou clique para escolher" : "envie do celular pelo Obvevo";
    public System.Collections.ObjectModel.ObservableCollection<DeviceItem> Devices { get; } = new();
    public System.Collections.ObjectModel.ObservableCollection<TransferItem> Active { get; } = new();
    public System.Collections.ObjectModel.ObservableCollection<TransferItem> Recent { get; } = new();
    public bool HasActive => Active.Count > 0;
    public bool HasRecent => Recent.Count > 0;
    public bool HasTransfers => HasActive || HasRecent;

    public System.Collections.ObjectModel.ObservableCollection<SendTargetItem> SendTargets { get; } = new();
    public System.Collections.ObjectModel.ObservableCollection<SendTargetItem> MirrorTargets { get; } = new();
    /// <summary>
    /// Paths held while the SendTo curtain asks which device should get them; ChooseTarget consumes
    /// and clears them, CancelSend just clears them.
    /// </summary>
    private IReadOnlyList<string> _aEnviar = Array.Empty<string>();

    /// <summary>
    /// Removes a finished entry from Recent only; HasRecent and HasTransfers are computed
    /// properties, so their changes have to be raised by hand after the removal.
    /// </summary>
    [RelayCommand]
    private void Dismiss(TransferItem item)
    {
        if (item is null) return;
        Recent.Remove(item);
        OnPropertyChanged(nameof(HasRecent));
        OnPropertyChanged(nameof(HasTransfers));
    }
    public event Action? TransfersRequested;
    [RelayCommand] private void OpenTransfers() => TransfersRequested?.Invoke();

    /// <summary>
    /// Picks the text from the connected peer count: zero gives the empty message, exactly one
    /// names that peer, and three peers gives "3 aparelhos conectados".
    /// </summary>
    public string DestinationText => _servidor.ConnectedPeers.Count switch
    {
        0 => "Nenhum aparelho conectado",
        1 => $"Enviando para {_servidor.ConnectedPeers[0].DisplayName}",
        _ => $"{_servidor.ConnectedPeers.Count} aparelhos conectados",
    };

    public Avalonia.Media.IBrush DestinationBrush => CanSend
        ? Nocturne.Semantic.PositiveBrush
        : Nocturne.Neutral.S600Brush;

    public string EmptyHint => CanSend
        ? "Ou use “Escolher arquivos…”. O que você receber também aparece aqui."
        : "Conecte um aparelho para começar a enviar.";

    public bool HasDevices => Devices.Count > 0;
    public bool HasTrusted => Trusted.Count > 0;

    public System.Collections.ObjectModel.ObservableCollection<TrustedItem> Trusted { get; } = new();
    public System.Collections.ObjectModel.ObservableCollection<OfferedFileItem> OfferFiles { get; } = new();
    /// <summary>
    /// Empty when there is no offer; AoOferecer raises its change after setting CurrentOffer
    /// because the generated property does not know about this dependency.
    /// </summary>
    public string OfferFrom => CurrentOffer is null ? string.Empty : $"de {CurrentOffer.PeerName}";
    // idle: ○ idle dim, ◉ green with peers, ⇅ accent with active work.
    public string HeaderGlyph => HasActive ? "⇅" : (HasDevices ? "◉" : "○");
    /// <summary>
    /// Uses the same priority as HeaderGlyph (active transfers first, then discovered devices), and
    /// NotificarCabecalho refreshes both together.
    /// </summary>
    public Avalonia.Media.IBrush StatusBrush => HasActive
        ? Nocturne.Accent.S300Brush
        : (HasDevices ? Nocturne.Semantic.PositiveBrush : Nocturne.Text.FaintBrush);

    /// <summary>
    /// Passes straight through to Settings; the equality check keeps an unchanged value from being
    /// written back or raising a change notification.
    /// </summary>
    public string DisplayName
    {
        get => Settings.DisplayName;
        set { if (value == Settings.DisplayName) return; Settings.DisplayName = value; OnPropertyChanged(); }
    }

    public string DownloadsPath
    {
        get => Settings.DownloadsPath;
        set { if (value == Settings.DownloadsPath) return; Settings.DownloadsPath = value; OnPropertyChanged(); }
    }

    public bool StartWithWindows
    {
        // Reports false on any system other than Windows, and the setter there returns before
        // touching the startup entry or notifying the view.
        get => OperatingSystem.IsWindows() && InicioComOWindows.Ativo;
        set
        {
            if (!OperatingSystem.IsWindows()) return;
            InicioComOWindows.Definir(value);
            OnPropertyChanged();
        }
    }

    public bool AutoAccept
    {
        get => Settings.AutoAccept;
        set { if (value == Settings.AutoAccept) return; Settings.AutoAccept = value; OnPropertyChanged(); }
    }

    public bool RevealOnReceive
    {
        get => Settings.RevealOnReceive;
        set { if (value == Settings.RevealOnReceive) return; Settings.RevealOnReceive = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Same pass-through as the other settings, with the switch also recorded in the diagnostic log
    /// so the on/off history can be followed.
    /// </summary>
    public bool UniversalClipboard
    {
        get => Settings.UniversalClipboard;
        set
        {
            if (value == Settings.UniversalClipboard) return;
            Settings.UniversalClipboard = value;
            Core.Diagnostico.Escrever(value ? "área de transferência universal ligada" : "área de transferência universal desligada");
            OnPropertyChanged();
        }
    }

    public string DeviceId => _identidade.DeviceId;
    /// <summary>
    /// The raw fingerprint bytes shown as lowercase hex, the same form the trust entries and
    /// discovered devices are compared by.
    /// </summary>
    public string Fingerprint => Convert.ToHexStringLower(_identidade.Fingerprint);

    /// <summary>
    /// Construction order matters: ScreenUi exists before the screen engine and before
    /// AtualizarLicenca, which calls ScreenUi.LicencaMudou; the engine is created before the server
    /// because the server takes the engine's Host; every server handler is attached before Start;
    /// and Anunciar reads the server's Port, so it runs after the server has started.
    /// </summary>
    public MainViewModel()
    {
        _identidade = DeviceIdentity.LoadOrCreate(null);
        _confianca = new TrustStore(TrustStore.DefaultPath);
        Settings = new AppSettings(null);
        IdentityLine = $"este PC · {_identidade.DeviceId}";
        _endereco = EnderecoLocal();
        _ajustesDoScreen = new ScreenAjustes(ScreenAjustes.DefaultPath);
        ISaidasDeVideo saidas = OperatingSystem.IsWindows() ? new SaidasDoWindows() : SemSaidas.Instancia;
        // The screen view model receives the tablet list callback, the license gate and a poster
        // onto the UI thread, and it may call them before the later fields below have been
        // assigned.
        ScreenUi = new ScreenViewModel(_ajustesDoScreen, saidas, TabletsDoScreen, () => ExigirLicencaDoScreen(),
            acao => Dispatcher.UIThread.Post(acao), null);
        if (OperatingSystem.IsWindows())
            ScreenUi.MonitorVirtual = new MonitorVirtualDoWindows();
        // The engine field is nullable, so every use below (server link, forget, dispose, Host)
        // goes through the null-conditional operator.
        _motorDoScreen = MotorDoScreen.Criar(ScreenUi, _ajustesDoScreen, LicencaDoScreen);

        _servidor = new ControlServer(_identidade, _confianca, Settings, _motorDoScreen?.Host, null);
        _motorDoScreen?.LigarServidor(_servidor);
        _servidor.Log += Core.Diagnostico.Escrever;
        _servidor.Paired += AoParear;
        _servidor.OfferReceived += AoOferecer;
        _servidor.PairRequested += AoPedirPareamento;
        _servidor.TransferProgress += AoProgredir;
        _servidor.TransferFinished += AoTerminar;
        _servidor.TransferFailed += AoFalhar;
        // This handler posts itself to the UI thread; the other handlers do their own posting
        // inside the method.
        _servidor.PeersChanged += () => Dispatcher.UIThread.Post(AoMudarConectados);
        _servidor.OutgoingStarted += AoComecarEnvio;
        _servidor.OutgoingProgress += AoAndarEnvio;
        _servidor.OutgoingFinished += AoTerminarEnvio;
        if (OperatingSystem.IsWindows())
            _clipboard = new ClipboardUniversal(new AreaDeTransferenciaDoWindows(), Settings, _servidor,
                Core.Diagnostico.Escrever, null);
        _servidor.Start();
        _clipboard?.Iniciar();

        // Built after Start because it needs the server's ClientCapabilities; PeerLink also takes
        // the running server.
        _pedidor = new PairRequester(_identidade, _confianca, Settings, _servidor.ClientCapabilities);
        _ligacoes = new PeerLink(_identidade, _confianca, _servidor);
        _ligacoes.Log += Core.Diagnostico.Escrever;
        _ligacoes.Changed += AoLigar;

        _descoberta = new MdnsDiscovery(_endereco);
        _descoberta.DeviceFound += AoAchar;
        _descoberta.StartBrowsing();
        Anunciar();
        // Re-advertises on the UI thread whenever settings change, so a new display name reaches
        // the discovery record without a restart.
        Settings.Changed += () => Dispatcher.UIThread.Post(Anunciar);
        RecarregarPareados();

        // Ticks once per second but is only started by StartPairing and stopped on cancel, on
        // pairing or on expiry.
        _relogio = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _relogio.Tick += (_, _) => AtualizarPrazo();

        // The cached entitlement is shown right away; the background recheck runs only if due and
        // refreshes the UI only when it reports a change by returning true.
        _licenca = LicenseService.Padrao(null);
        AtualizarLicenca();
        _ = Task.Run(async () =>
        {
            if (await _licenca.ReconferirSeDevidoAsync())
                Dispatcher.UIThread.Post(AtualizarLicenca);
        });
    }

    [ObservableProperty] private string _licenseSummary = string.Empty;
    /// <summary>
    /// Starts as true so nothing shows as blocked before the first AtualizarLicenca call in the
    /// constructor.
    /// </summary>
    [ObservableProperty] private bool _isEntitled = true;
    [ObservableProperty] private string _licenseSerial = string.Empty;
    [ObservableProperty] private string _serialInput = string.Empty;
    [ObservableProperty] private string _activationError = string.Empty;
    [ObservableProperty] private bool _isActivating;
    [ObservableProperty] private string _licenseNotice = string.Empty;
    [ObservableProperty] private bool _licenseUrgent;
    public bool HasLicenseNotice => LicenseNotice.Length > 0;
    public bool HasLicenseSerial => LicenseSerial.Length > 0;
    public bool HasActivationError => ActivationError.Length > 0;
    /// <summary>
    /// Matched by entitlement type; any other kind, a running trial for example, falls through to
    /// the activation prompt.
    /// </summary>
    public string LicenseTitle => _licenca.Direito switch
    {
        Entitlement.Licensed => "Licença ativa",
        Entitlement.TrialExpired => "A avaliação terminou",
        Entitlement.Revoked => "A licença não está mais ativa",
        _ => "Ative o Obvevo",
    };
    public Avalonia.Media.IBrush LicenseBrush => IsEntitled
        ? Nocturne.Semantic.PositiveBrush
        : Nocturne.Semantic.WarningBrush;

    public void RefreshLicense() => AtualizarLicenca();

    /// <summary>
    /// Copies the current entitlement into the bound properties and builds the notice: a trial
    /// ending within 24 hours shows its remaining hours without urgency, so 90 minutes left gives
    /// 1.5 hours truncated to "1h" and 10 minutes left gives 0 raised to "1h" by Math.Max; an
    /// expired trial or a revoked license is urgent; anything else clears the notice.
    /// </summary>
    private void AtualizarLicenca()
    {
        var direito = _licenca.Direito;
        IsEntitled = direito.IsEntitled;
        LicenseSummary = direito.Summary;
        LicenseSerial = _licenca.Serial ?? string.Empty;
        (string Avisos, bool Urgente) leitura = direito switch
        {
            Entitlement.Trial t when t.ExpiresAt - DateTimeOffset.Now <= TimeSpan.FromHours(24)
                => ($"A avaliação termina em {Math.Max(1, (int)(t.ExpiresAt - DateTimeOffset.Now).TotalHours)}h", false),
            Entitlement.TrialExpired => ("A avaliação terminou — ative para continuar", true),
            Entitlement.Revoked r => (r.Summary, true),
            _ => (string.Empty, false),
        };
        LicenseNotice = leitura.Avisos;
        LicenseUrgent = leitura.Urgente;
        // Title and brush are computed from the license state, so their changes are raised here
        // and the screen view model is told the new entitlement last.
        OnPropertyChanged(nameof(LicenseTitle));
        OnPropertyChanged(nameof(LicenseBrush));
        ScreenUi.LicencaMudou(IsEntitled);
    }

    /// <summary>
    /// Refreshes first so a trial that ended since the last check is caught; when blocked it logs
    /// the action name, sets the status and opens the License screen, and callers stop on false.
    /// </summary>
    private bool ExigirLicenca(string acao)
    {
        AtualizarLicenca();
        if (IsEntitled) return true;
        Core.Diagnostico.Escrever($"{acao} bloqueado: sem licença");
        Status = "sem licença — ative para continuar";
        Screen = CurtainScreen.License;
        return false;
    }

    /// <summary>
    /// Clears any activation error left from an earlier attempt before showing the license panel.
    /// </summary>
    [RelayCommand]
    private void ShowLicense()
    {
        AtualizarLicenca();
        ActivationError = string.Empty;
        Screen = CurtainScreen.License;
    }

    [RelayCommand] private void CancelLicense() => Screen = CurtainScreen.Devices;

    [RelayCommand]
    private void Buy()
    {
        // Abre a página de compra do site. Se o navegador não abrir, o texto
        // continua na tela para a pessoa digitar o endereço.
        try
        {
            // UseShellExecute lets the system open the address with its default handler instead of
            // treating it as an executable path.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://loja.example/#comprar") { UseShellExecute = true });
        }
        catch (Exception erro)
        {
            Core.Diagnostico.Escrever($"não abriu o site: {erro.Message}");
            ActivationError = "Abra https://loja.example/#comprar no navegador.";
        }
    }

    /// <summary>
    /// IsActivating blocks a second run while one is pending, and an empty or whitespace-only
    /// serial stops before any network call.
    /// </summary>
    [RelayCommand]
    private async Task ActivateAsync()
    {
        if (IsActivating) return;
        string serial = SerialInput.Trim();
        if (serial.Length == 0) { ActivationError = "Digite o código que chegou por e-mail."; return; }
        IsActivating = true;
        ActivationError = string.Empty;
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, so the property sets that follow and
            // the finally block run where bindings expect them.
            await _licenca.AtivarAsync(serial, Settings.DisplayName).ConfigureAwait(true);
            SerialInput = string.Empty;
            Status = "licença ativada";
            Screen = CurtainScreen.Devices;
        }
        catch (Obvevo.Core.Licensing.LicenseException erro)
        {
            ActivationError = erro.Amigavel;
        }
        catch (Exception erro)
        {
            ActivationError = $"Não foi possível ativar: {erro.Message}";
        }
        finally
        {
            // Runs on success and on failure, so the button is re-enabled and the panel reflects
            // whatever state the license service ended up in.
            IsActivating = false;
            AtualizarLicenca();
        }
    }

    [RelayCommand]
    private async Task DeactivateAsync()
    {
        try
        {
            await _licenca.DesativarAsync().ConfigureAwait(true);
            Status = "licença desativada neste PC";
        }
        catch (Obvevo.Core.Licensing.LicenseException erro)
        {
            ActivationError = erro.Amigavel;
        }
        finally
        {
            AtualizarLicenca();
        }
    }
    /// <summary>
    /// Rebuilds the list from the trust store, newest pairing first, rather than patching it, so it
    /// always matches the store after a change.
    /// </summary>
    private void RecarregarPareados()
    {
        Trusted.Clear();
        foreach (var par in _confianca.All.OrderByDescending(p => p.PairedAt))
            Trusted.Add(new TrustedItem(par));
        OnPropertyChanged(nameof(HasTrusted));
    }

    [RelayCommand]
    private void Forget(TrustedItem item)
    {
        if (item is null) return;
        EsquecerPar(item.Peer, _confianca, _motorDoScreen, _ligacoes.Forget);
        RecarregarPareados();
        foreach (var aparelho in Devices)
            if (aparelho.FingerprintHex == item.Peer.FingerprintHex)
            {
                aparelho.IsPaired = false;
                aparelho.IsLinked = false;
            }
        Status = $"{item.DisplayName} removido";
    }

    /// <summary>Esquecer um par significa tirá-lo das três listas: a da
    /// confiança, a de quem pode transmitir a tela e a das ligações.</summary>
    internal static void EsquecerPar(TrustedPeer par, TrustStore confianca,
        MotorDoScreen? motor, Action<string> esquecerLigacao)
    {
        confianca.Remove(par.FingerprintHex);
        motor?.Esquecer(par.DeviceId);
        esquecerLigacao(par.FingerprintHex);
    }

    /// <summary>
    /// Without a local address there is nothing to put in the record, so advertising is skipped
    /// entirely.
    /// </summary>
    private void Anunciar()
    {
        if (_endereco is null) return;
        var record = new DiscoveryRecord(1, _identidade.DeviceId, _identidade.Fingerprint,
            DiscoveryTxt.TruncateDisplayName(Settings.DisplayName), DevicePlatform.Windows, ServiceRole.Both);
        _descoberta.Advertise(record, _servidor.Port, _endereco);
    }

    public event Action? DecisionNeeded;
    public event Action? DecisionEnded;

    /// <summary>
    /// The new invitation is published on the server's Invitation property, the QR is drawn from
    /// its URI, and AtualizarPrazo runs once before the timer starts so the expiry text appears
    /// without waiting a second.
    /// </summary>
    [RelayCommand]
    private void StartPairing()
    {
        _convite = PairingUri.Create(_identidade.DeviceId, _identidade.Fingerprint,
            Settings.DisplayName, _endereco?.ToString(), _servidor.Port);
        _servidor.Invitation = _convite;
        QrImage = QrRenderer.Render(PairingUri.BuildUri(_convite));
        Screen = CurtainScreen.Pairing;
        AtualizarPrazo();
        _relogio.Start();
    }

    /// <summary>
    /// Undoes StartPairing step by step, including taking the invitation back off the server.
    /// </summary>
    [RelayCommand]
    private void CancelPairing()
    {
        _relogio.Stop();
        Screen = CurtainScreen.Devices;
        QrImage = null;
        _convite = null;
        _servidor.Invitation = null;
    }

    /// <summary>O celular pareou: fecha a cortina e marca o aparelho como pareado.</summary>
    private void AoParear(PairedEvent evento)
    {
        Dispatcher.UIThread.Post(() =>
        {
            _relogio.Stop();
            Screen = CurtainScreen.Devices;
            QrImage = null;
            _convite = null;
            // Marca pela impressão digital da chave.
            foreach (var aparelho in Devices)
                if (aparelho.FingerprintHex == evento.Peer.FingerprintHex)
                    aparelho.IsPaired = true;
            _pedido = null;
            _ligacoes.Reconsider();
            RecarregarPareados();
            Status = $"{evento.Peer.DisplayName} pareado";
        });
    }

    /// <summary>Mostra até quando o QR do PC vale.</summary>
    private void AtualizarPrazo()
    {
        if (_convite is null) return;
        var restante = _convite.Remaining();
        if (restante == TimeSpan.Zero)
        {
            _relogio.Stop();
            PairingExpiry = "o código expirou";
            QrImage = null;
            _servidor.Invitation = null;  // parar de aceitar pedidos também
            return;
        }
        // Shows minutes and zero-padded seconds, so 4 minutes 7 seconds left reads "expira em
        // 4:07".
        PairingExpiry = $"expira em {restante.Minutes}:{restante.Seconds:D2}";
    }
    [RelayCommand]
    private async Task RequestPairing(DeviceItem aparelho)
    {
        if (aparelho is null || !aparelho.CanPair || aparelho.Host.Length == 0) return;
        PairPeerName = aparelho.DisplayName;
        PairCode = string.Empty;
        PairStatus = "conectando…";
        Screen = CurtainScreen.PairingOut;

        // The callback runs when the code to confirm becomes known and posts it to the UI thread,
        // since it can come from another thread while the request is still pending.
        var resultado = await _pedidor.RequestAsync(
            aparelho.Host, aparelho.Port, aparelho.Fingerprint,
            codigo => Dispatcher.UIThread.Post(() =>
            {
                PairCode = PairingCode.Format(codigo);
                PairStatus = $"confirme em {aparelho.DisplayName}";
            }), default);

        // Only a successful pairing closes the panel; declined, not configured and every other
        // outcome leave PairingOut open with a message until DismissPairing.
        switch (resultado.Outcome)
        {
            case PairOutcome.Paired:
                aparelho.IsPaired = true;
                _ligacoes.Reconsider();
                RecarregarPareados();
                Status = $"{aparelho.DisplayName} pareado";
                Screen = CurtainScreen.Devices;
                break;
            case PairOutcome.Declined:
                PairStatus = $"{aparelho.DisplayName} recusou";
                break;
            case PairOutcome.NotConfigured:
                PairStatus = $"esse computador ainda não aceita pareamento sem QR";
                break;
            default:
                PairStatus = $"não deu para conectar: {resultado.Detail}";
                break;
        }
    }
    /// <summary>
    /// Stores the request for AcceptPairing or DeclinePairing; a newer request replaces any earlier
    /// one that was still waiting.
    /// </summary>
    private void AoPedirPareamento(PendingPairRequest pedido)
    {
        Dispatcher.UIThread.Post(() =>
        {
            _pedido = pedido;
            PairPeerName = pedido.DisplayName;
            PairCode = PairingCode.Format(pedido.Code);
            PairStatus = string.Empty;
            Screen = CurtainScreen.PairingIn;
            Status = $"{pedido.DisplayName} quer parear";
        });
    }

    [RelayCommand]
    private void AcceptPairing()
    {
        _pedido?.Accept();
        _pedido = null;
        Screen = CurtainScreen.Devices;
    }

    [RelayCommand]
    private void DeclinePairing()
    {
        _pedido?.Decline();
        _pedido = null;
        Screen = CurtainScreen.Devices;
        Status = "pareamento recusado";
    }
    /// <summary>
    /// Maps the open curtain to its own cancel action; on Devices or License nothing happens.
    /// </summary>
    public void CancelarDecisao()
    {
        switch (Screen)
        {
            case CurtainScreen.Offer: DeclineOffer(); break;
            case CurtainScreen.PairingIn: DeclinePairing(); break;
            case CurtainScreen.Pairing: CancelPairing(); break;
            case CurtainScreen.PairingOut: DismissPairing(); break;
            case CurtainScreen.SendTo: CancelSend(); break;
            case CurtainScreen.MirrorTo: CancelMirror(); break;
        }
    }

    [RelayCommand]
    private void DismissPairing()
    {
        Screen = CurtainScreen.Devices;
        PairCode = string.Empty;
        PairStatus = string.Empty;
    }

    /// <summary>Chega um envio: o aviso lateral abre com todos os arquivos
    /// listados e as duas escolhas.</summary>
    private void AoOferecer(PendingOffer pendente)
    {
        Dispatcher.UIThread.Post(() =>
        {
            CurrentOffer = new OfferItem(pendente);
            OfferFiles.Clear();
            foreach (var item in pendente.Offer.Files)
                OfferFiles.Add(new OfferedFileItem(item));
            OnPropertyChanged(nameof(OfferFrom));
            Screen = CurtainScreen.Offer;
            Status = $"{pendente.Offer.PeerName} quer enviar arquivos";
        });
    }
    public event Action<TransferFinishedEvent>? Finished;

    [RelayCommand]
    private void AcceptOffer()
    {
        var atual = CurrentOffer;
        if (atual is null) return;
        if (!IsEntitled)
        {
            atual.Pending.Decline("declined");
            CurrentOffer = null;
            ExigirLicenca("recebimento");
            return;
        }
        var item = new TransferItem(atual.Pending.Offer.TransferId, atual.Summary,
            atual.Pending.Offer.TotalBytes);
        Active.Add(item);
        OnPropertyChanged(nameof(HasActive));
        OnPropertyChanged(nameof(HasTransfers));
        NotificarCabecalho();
        atual.Pending.Accept();
        CurrentOffer = null;
        Screen = CurtainScreen.Devices;
        Status = $"recebendo de {atual.PeerName}…";
    }

    [RelayCommand]
    private void DeclineOffer()
    {
        CurrentOffer?.Pending.Decline("declined");
        CurrentOffer = null;
        Screen = CurtainScreen.Devices;
        Status = "oferta recusada";
    }

    /// <summary>
    /// Progress for a transfer id that is not in Active (declined, finished or unknown) is ignored.
    /// </summary>
    private void AoProgredir(TransferProgressEvent evento)
    {
        Dispatcher.UIThread.Post(() =>
        {
            var item = Active.FirstOrDefault(t => t.TransferId == evento.TransferId);
            if (item is null) return;
            item.BytesTransferred = evento.BytesReceived;
        });
    }

    /// <summary>
    /// Each receipt becomes its own Recent entry inserted at index 0, so receipts A then B end up
    /// with B on top; a checksum mismatch is stored as a failure with no path, so Open and Reveal
    /// refuse it.
    /// </summary>
    private void AoTerminar(TransferFinishedEvent evento)
    {
        Dispatcher.UIThread.Post(() =>
        {
            var item = Active.FirstOrDefault(t => t.TransferId == evento.TransferId);
            if (item is not null) Active.Remove(item);
            foreach (var recebido in evento.Receipts)
            {
                // Arquivo corrompido contradiz o registro de que chegou inteiro:
                // o item entra como falha, e falha não pode abrir.
                bool corrompido = recebido.Outcome == FileOutcome.ChecksumMismatch;
                var entrada = new TransferItem(evento.TransferId, recebido.SavedAs, recebido.Bytes)
                {
                    BytesTransferred = recebido.Bytes,
                    IsDone = true,
                    Failed = corrompido,
                    Path = corrompido ? null : recebido.Path,
                    Detail = corrompido
                        ? "o arquivo chegou diferente do que saiu"
                        : $"{TransferItem.Tamanho(recebido.Bytes)} · de {evento.PeerName}",
                };
                Recent.Insert(0, entrada);
            }
            while (Recent.Count > TetoDeRecentes) Recent.RemoveAt(Recent.Count - 1);
            OnPropertyChanged(nameof(HasActive));
            OnPropertyChanged(nameof(HasRecent));
            OnPropertyChanged(nameof(HasTransfers));
            NotificarCabecalho();
            // Reveals only the first file that arrived intact; if every file failed the check
            // nothing is opened.
            if (Settings.RevealOnReceive)
            {
                var primeiro = evento.Receipts.FirstOrDefault(r => r.Outcome != FileOutcome.ChecksumMismatch);
                if (primeiro is not null) Revelar(primeiro.Path);
            }
            // Counts intact files: 3 receipts with 1 mismatch give "2 de 3 arquivos", while all 3
            // intact give "3 arquivo(s) … — recebido".
            int salvos = evento.Receipts.Count(r => r.Outcome != FileOutcome.ChecksumMismatch);
            Status = salvos == evento.Receipts.Count
                ? $"{salvos} arquivo(s) de {evento.PeerName} — recebido"
                : $"{salvos} de {evento.Receipts.Count} arquivos de {evento.PeerName}";
            Finished?.Invoke(evento);
        });
    }

    /// <summary>
    /// Only a transfer still in Active is handled: the same item is marked failed with the readable
    /// reason and moved to the top of Recent, which is then trimmed.
    /// </summary>
    private void AoFalhar(string transferId, string motivo)
    {
        Dispatcher.UIThread.Post(() =>
        {
            var item = Active.FirstOrDefault(t => t.TransferId == transferId);
            if (item is null) return;
            Active.Remove(item);
            item.IsDone = true;
            item.Failed = true;
            item.Detail = Motivo(motivo);
            Recent.Insert(0, item);
            while (Recent.Count > TetoDeRecentes) Recent.RemoveAt(Recent.Count - 1);
            OnPropertyChanged(nameof(HasActive));
            OnPropertyChanged(nameof(HasRecent));
            OnPropertyChanged(nameof(HasTransfers));
            NotificarCabecalho();
            Status = Motivo(motivo);
        });
    }

    /// <summary>Traduz o código do motivo para uma frase legível.</summary>
    private static string Motivo(string? codigo) => codigo switch
    {
        "checksum_mismatch" => "o arquivo chegou diferente do que saiu",
        "disconnected" => "o aparelho se desconectou",
        "io_error" => "não foi possível gravar no disco",
        "antivirus" => "o antivírus do Windows bloqueou o arquivo",
        "file_locked" => "o arquivo ficou preso por outro programa (antivírus?)",
        "file_missing" => "o arquivo sumiu da pasta antes de terminar (antivírus?)",
        "source_changed" => "o arquivo mudou no aparelho durante o envio",
        "user" => "cancelado",
        "declined" => "recusado",
        "no_space" => "não há espaço no disco",
        _ => codigo!,
    };

    // Abrir e revelar só valem para arquivo que chegou inteiro: o caminho entra
    // no item apenas ao fechar a entrega sem corrupção (AoTerminar).
    [RelayCommand]
    private static void Open(TransferItem item)
    {
        if (item?.Path is null) return;
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(item.Path) { UseShellExecute = true });
    }

    /// <summary>Mostra o arquivo selecionado em uma janela do Explorer.</summary>
    [RelayCommand]
    private static void Reveal(TransferItem item)
    {
        if (item?.Path is not null) Revelar(item.Path);
    }

    /// <summary>Mostra o arquivo selecionado em uma janela do Explorer.</summary>
    private static void Revelar(string caminho)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe",
                $"/select,\"{caminho}\"") { UseShellExecute = true });
        }
        catch (Exception erro) when (erro is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            Console.Error.WriteLine($"[explorer] {erro.Message}");
        }
    }
    /// <summary>
    /// Checks run in order: nothing to send, then license, then connected peers; with exactly one
    /// peer the files go out at once, with more the paths are held and the SendTo curtain lists
    /// each peer.
    /// </summary>
    public void SendFiles(IReadOnlyList<string> caminhos)
    {
        if (caminhos.Count == 0) return;
        if (!ExigirLicenca("envio")) return;
        var aparelhos = _servidor.ConnectedPeers;
        if (aparelhos.Count == 0)
        {
            Status = "nenhum aparelho conectado";
            return;
        }

        // Com um aparelho conectado, despacha direto. Com mais de um, a cortina
        // pergunta para qual aparelho enviar.
        if (aparelhos.Count == 1)
        {
            Despachar(aparelhos[0].DeviceId, caminhos);
            return;
        }
        _aEnviar = caminhos;
        SendTargets.Clear();
        foreach (var (id, nome) in aparelhos) SendTargets.Add(new SendTargetItem(id, nome));
        Screen = CurtainScreen.SendTo;
    }

    [RelayCommand]
    private async Task ChooseFilesAsync()
    {
        if (!CanSend)
        {
            Status = "nenhum aparelho conectado";
            return;
        }
        var caminhos = FilePicker is null ? await System.Threading.Tasks.Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>())
                                          : await FilePicker();
        SendFiles(caminhos);
    }

    [RelayCommand]
    private void ChooseTarget(SendTargetItem alvo)
    {
        if (alvo is null) return;
        var caminhos = _aEnviar;
        _aEnviar = Array.Empty<string>();
        Screen = CurtainScreen.Devices;
        Despachar(alvo.DeviceId, caminhos);
    }

    [RelayCommand]
    private void CancelSend()
    {
        _aEnviar = Array.Empty<string>();
        Screen = CurtainScreen.Devices;
    }

    /// <summary>
    /// Runs the send on the thread pool; a null result means success, and any error code is
    /// translated and posted to the status on the UI thread.
    /// </summary>
    private void Despachar(string deviceId, IReadOnlyList<string> caminhos)
    {
        _ = Task.Run(async () =>
        {
            var erro = await _servidor.SendFilesAsync(deviceId, caminhos);
            if (erro is not null)
                Dispatcher.UIThread.Post(() => Status = Motivo(erro));
        });
    }

    /// <summary>
    /// Outgoing transfers share the Active list with incoming ones and are told apart by
    /// IsOutgoing.
    /// </summary>
    private void AoComecarEnvio(string id, string para, string titulo, long total)
    {
        Dispatcher.UIThread.Post(() =>
        {
            Active.Add(new TransferItem(id, titulo, total) { IsOutgoing = true });
            Status = $"enviando para {para}";
            OnPropertyChanged(nameof(HasActive));
            OnPropertyChanged(nameof(HasTransfers));
            NotificarCabecalho();
        });
    }

    private void AoAndarEnvio(string id, long enviados)
    {
        Dispatcher.UIThread.Post(() =>
        {
            var item = Active.FirstOrDefault(t => t.TransferId == id);
            if (item is not null) item.BytesTransferred = enviados;
        });
    }

    /// <summary>
    /// The bar is set to full even on failure, and Failed plus the detail text tell the two cases
    /// apart in Recent.
    /// </summary>
    private void AoTerminarEnvio(string id, string? erro)
    {
        Dispatcher.UIThread.Post(() =>
        {
            var item = Active.FirstOrDefault(t => t.TransferId == id);
            if (item is null) return;
            Active.Remove(item);
            item.IsDone = true;
            item.Failed = erro is not null;
            item.BytesTransferred = item.TotalBytes;
            item.Detail = erro is null ? "enviado" : Motivo(erro);
            Recent.Insert(0, item);
            while (Recent.Count > TetoDeRecentes) Recent.RemoveAt(Recent.Count - 1);
            OnPropertyChanged(nameof(HasActive));
            OnPropertyChanged(nameof(HasRecent));
            OnPropertyChanged(nameof(HasTransfers));
            NotificarCabecalho();
            Status = erro is null ? "enviado" : Motivo(erro);
        });
    }

    private void AoMudarConectados()
    {
        // O ServerLink dos hosts aparece como conectado desde o início; o
        // conectado de verdade é o que tem aparelho registrado no servidor.
        var ligados = _servidor.ConnectedPeers.Select(p => p.DeviceId).ToHashSet(StringComparer.Ordinal);
        foreach (var aparelho in Devices)
            if (!aparelho.IsHost || ligados.Contains(aparelho.DeviceId))
                aparelho.IsLinked = ligados.Contains(aparelho.DeviceId);
        NotificarEnvio();
        NotificarCabecalho();
        ScreenUi.Atualizar();
    }
    [RelayCommand]
    private void RescanDevices()
    {
        // Clears the list and asks discovery to browse again, so devices reappear through AoAchar
        // as they answer.
        Devices.Clear();
        OnPropertyChanged(nameof(HasDevices));
        NotificarCabecalho();
        Status = "procurando aparelhos na rede…";
        _descoberta.Rebrowse();
    }

    /// <summary>Os aparelhos a quem o espelhamento pode ir: conectados agora,
    /// pareados com este computador e com Android.</summary>
    private List<SendTargetItem> AlvosDeEspelho()
    {
        var porId = _confianca.All.ToDictionary(p => p.DeviceId, StringComparer.Ordinal);
        return _servidor.ConnectedPeers
            .Where(par => porId.TryGetValue(par.DeviceId, out var p) && p.Platform.Equals("android", StringComparison.OrdinalIgnoreCase))
            .Select(par => new SendTargetItem(par.DeviceId, par.DisplayName))
            .ToList();
    }
    /// <summary>
    /// Recomputed on every read, so it is current whenever NotificarEnvio raises its change.
    /// </summary>
    public bool CanMirrorAny => AlvosDeEspelho().Count > 0;
    // Funciona com celular ou tablet Android.
    [RelayCommand]
    private void StartMirror() => Pedir(MirrorSource.Screen);

    [RelayCommand]
    private void StartCamera() => Pedir(MirrorSource.Camera);

    /// <summary>Qual origem foi pedida, na hora em que o aviso abre.</summary>
    private MirrorSource _origemPedida;

    /// <summary>
    /// The origin is stored before branching so MirrorPrompt and ChooseMirrorTarget use it; one
    /// target raises MirrorRequested right away, several fill MirrorTargets and open the MirrorTo
    /// curtain.
    /// </summary>
    private void Pedir(MirrorSource origem)
    {
        if (!ExigirLicenca("espelhamento")) return;
        var alvos = AlvosDeEspelho();
        if (alvos.Count == 0)
        {
            Status = origem == MirrorSource.Camera
                ? "nenhum celular conectado para usar a câmera"
                : "nenhum celular conectado para espelhar";
            return;
        }
        _origemPedida = origem;
        if (alvos.Count == 1)
        {
            MirrorRequested?.Invoke(alvos[0].DeviceId, alvos[0].DisplayName, origem);
            return;
        }
        MirrorTargets.Clear();
        foreach (var alvo in alvos) MirrorTargets.Add(alvo);
        OnPropertyChanged(nameof(MirrorPrompt));
        Screen = CurtainScreen.MirrorTo;
    }

    /// <summary>
    /// Depends on _origemPedida, which is not observable, so Pedir raises its change after setting
    /// the origin.
    /// </summary>
    public string MirrorPrompt => _origemPedida == MirrorSource.Camera
        ? "Usar a câmera de qual aparelho?"
        : "Espelhar qual aparelho?";

    [RelayCommand]
    private void ChooseMirrorTarget(SendTargetItem alvo)
    {
        Screen = CurtainScreen.Devices;
        if (alvo is null) return;
        MirrorRequested?.Invoke(alvo.DeviceId, alvo.DisplayName, _origemPedida);
    }

    [RelayCommand]
    private void CancelMirror()
    {
        MirrorTargets.Clear();
        Screen = CurtainScreen.Devices;
    }

    /// <summary>O pedido já validado, com o aparelho e a origem escolhidos.</summary>
    public event Action<string, string, MirrorSource>? MirrorRequested;
    public ControlServer Server => _servidor;
    /// <summary>
    /// Every property here is derived from the server's connected peers and is raised together
    /// whenever that set may have changed.
    /// </summary>
    private void NotificarEnvio()
    {
        OnPropertyChanged(nameof(CanSend));
        OnPropertyChanged(nameof(SendTitle));
        OnPropertyChanged(nameof(SendHint));
        OnPropertyChanged(nameof(DestinationText));
        OnPropertyChanged(nameof(DestinationBrush));
        OnPropertyChanged(nameof(EmptyHint));
        OnPropertyChanged(nameof(CanMirrorAny));
    }

    [RelayCommand]
    private void OpenDownloads()
    {
        // Creates the folder if it is missing, so the shell has an existing path to open.
        Directory.CreateDirectory(Settings.DownloadsPath);
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Settings.DownloadsPath)
        {
            UseShellExecute = true,
        });
    }

    /// <summary>
    /// The peer link is told about every discovery at once on the calling thread, while the list
    /// update is posted to the UI thread and skips this computer's own record.
    /// </summary>
    private void AoAchar(DiscoveredDevice descoberto)
    {
        _ligacoes.Noticed(descoberto);
        Dispatcher.UIThread.Post(() =>
        {
            // O próprio computador também anuncia o serviço na rede.
            if (descoberto.Record.DeviceId == _identidade.DeviceId) return;
            var existente = Devices.FirstOrDefault(d => d.DeviceId == descoberto.Record.DeviceId);
            if (existente is not null)
            {
                // O aparelho pode mudar de IP entre reinícios do Wi-Fi: atualiza
                // em vez de ignorar, senão o pedido de pareamento vai para um
                // endereço que não existe mais.
                existente.Host = descoberto.PreferredAddress?.ToString() ?? string.Empty;
                existente.Port = descoberto.Port;
                existente.Endpoint = $"{descoberto.PreferredAddress}:{descoberto.Port}";
                return;
            }
            // A new device is marked paired when its fingerprint is already in the trust store,
            // and the status line is updated with the new count.
            var novo = new DeviceItem(descoberto)
            {
                IsPaired = _confianca.Find(descoberto.Record.Fingerprint) is not null,
            };
            Devices.Add(novo);
            OnPropertyChanged(nameof(HasDevices));
            NotificarCabecalho();
            Status = Devices.Count == 1 ? "1 aparelho na rede" : $"{Devices.Count} aparelhos na rede";
        });
    }
    /// <summary>
    /// Applies the link state to every listed device with that id, then refreshes the send and
    /// header properties that depend on connections.
    /// </summary>
    private void AoLigar(PeerLinkEvent evento)
    {
        Dispatcher.UIThread.Post(() =>
        {
            foreach (var aparelho in Devices)
                if (aparelho.DeviceId == evento.DeviceId) aparelho.IsLinked = evento.Connected;
            Status = evento.Connected ? $"{evento.DisplayName} conectado" : $"{evento.DisplayName} desconectou";
            NotificarEnvio();
            NotificarCabecalho();
        });
    }

    /// <summary>
    /// The header glyph and brush both depend on HasActive and HasDevices, so callers raise them
    /// after changing either collection.
    /// </summary>
    private void NotificarCabecalho()
    {
        OnPropertyChanged(nameof(HeaderGlyph));
        OnPropertyChanged(nameof(StatusBrush));
    }
    public event Action? SettingsRequested;
    public event Action? QuitRequested;
    /// <summary>
    /// Set by the view; when no picker is set, ChooseDownloads does nothing.
    /// </summary>
    public Func<Task<string?>>? FolderPicker { get; set; }
    public Func<Task<IReadOnlyList<string>>>? FilePicker { get; set; }
    public Func<Task<IReadOnlyList<string>>>? PickFilesAsync { get; set; }
    [RelayCommand] private void OpenSettings() => SettingsRequested?.Invoke();
    [RelayCommand] private void Quit() => QuitRequested?.Invoke();
    [RelayCommand]
    private async Task ChooseDownloads()
    {
        if (FolderPicker is null) return;
        var pasta = await FolderPicker();
        // A null or empty result means the picker was cancelled, and the current folder is kept.
        if (string.IsNullOrEmpty(pasta)) return;
        DownloadsPath = pasta;
        Status = "pasta de recebidos atualizada";
    }
    /// <summary>UDP "conectado" não envia pacote: o SO só consulta a tabela de
    /// roteamento. É o jeito barato de descobrir qual interface sai para a LAN.</summary>
    private static System.Net.IPAddress? EnderecoLocal()
    {
        try
        {
            using var s = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork,
                System.Net.Sockets.SocketType.Dgram, System.Net.Sockets.ProtocolType.Udp);
            s.Connect("8.8.8.8", 53);
            // Returns null as well if the local end point is not an IP end point.
            return (s.LocalEndPoint as System.Net.IPEndPoint)?.Address;
        }
        catch (System.Net.Sockets.SocketException)
        {
            // Sem rota ou com adaptadores que recusam o destino, fica sem
            // endereço anunciável e o serviço segue sem anunciar.
            return null;
        }
    }
    /// <summary>
    /// The screen engine, clipboard and peer links are disposed before the server they were given,
    /// and discovery is disposed last.
    /// </summary>
    public void Dispose()
    {
        _motorDoScreen?.Dispose();
        ScreenUi.Dispose();
        _relogio.Stop();
        _clipboard?.Dispose();
        _ligacoes.Dispose();
        _servidor.Dispose();
        _descoberta.Dispose();
    }
    public ScreenViewModel ScreenUi { get; }

    /// <summary>Só aparece na lista de aparelhos quem pode receber a tela.</summary>
    private IReadOnlyList<ScreenTabletItem> TabletsDoScreen()
    {
        // ScreenViewModel gets this callback before _servidor is assigned in the constructor, so
        // the field can still be null if it is called that early.
        if (_servidor is null) return Array.Empty<ScreenTabletItem>();
        var pareados = new List<ScreenTabletItem>();
        pareados.AddRange(AlvosDeEspelho().Select(a => new ScreenTabletItem(a.DeviceId, a.DisplayName)));
        return pareados;
    }

    /// <summary>O guard do motor pergunta aqui se a licença ainda libera a tela.
    /// Sem serviço de licença, não libera.</summary>
    private bool LicencaDoScreen() => _licenca is not null && _licenca.Direito.IsEntitled;

    /// <summary>O portão da tela: confere a licença antes de abrir, em vez de
    /// confiar só no guard do motor, que encerra a sessão depois.</summary>
    private bool ExigirLicencaDoScreen()
    {
        // Refreshes the license first, so a trial that ended since the last check blocks the
        // screen before a session opens.
        AtualizarLicenca();
        if (!IsEntitled) Core.Diagnostico.Escrever("monitor bloqueado: sem licença");
        return IsEntitled;
    }
    private readonly ScreenAjustes _ajustesDoScreen;
    private readonly MotorDoScreen? _motorDoScreen;

    /// <summary>
    /// Generated hook that runs only when Screen really changes value; every Showing flag is
    /// raised, then returning to Devices fires DecisionEnded and any other panel, License included,
    /// fires DecisionNeeded.
    /// </summary>
    partial void OnScreenChanged(CurtainScreen value)
    {
        OnPropertyChanged(nameof(ShowingDevices));
        OnPropertyChanged(nameof(ShowingPairing));
        OnPropertyChanged(nameof(ShowingOffer));
        OnPropertyChanged(nameof(ShowingPairingOut));
        OnPropertyChanged(nameof(ShowingPairingIn));
        OnPropertyChanged(nameof(ShowingSendTo));
        OnPropertyChanged(nameof(ShowingMirrorTo));
        OnPropertyChanged(nameof(ShowingLicense));
        if (value == CurtainScreen.Devices)
        {
            DecisionEnded?.Invoke();
            return;
        }
        DecisionNeeded?.Invoke();
    }

    /// <summary>
    /// The Has flags are computed from string lengths, so each generated change hook raises the
    /// matching flag.
    /// </summary>
    partial void OnLicenseSerialChanged(string value) => OnPropertyChanged(nameof(HasLicenseSerial));

    partial void OnActivationErrorChanged(string value) => OnPropertyChanged(nameof(HasActivationError));

    partial void OnLicenseNoticeChanged(string value) => OnPropertyChanged(nameof(HasLicenseNotice));
}
