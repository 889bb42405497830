/*
 * Drives the curtain menu and the main window state. The constructor builds the identity, trust
 * store, settings, the Screen view model and engine, the control server, clipboard, drag pieces,
 * pairing helpers, peer links and mDNS discovery, then starts them. Events from the server,
 * discovery and links are posted to the UI thread. There they update the Devices, Trusted, Active
 * and Recent collections, the Status line and Screen, the enum that picks which curtain page
 * shows. Commands switch Screen and call back into the server, and licensed actions pass through
 * ExigirLicenca, which rereads the entitlement first. Dispose releases the pieces.
 */
using System.Collections.ObjectModel;
using System.IO;
using Obvevo.App.Arrasto;
using Obvevo.Core;
using Obvevo.Core.Clipboard;
using Obvevo.Core.Atualizacao;
using Obvevo.Core.Discovery;
using Obvevo.Core.Drag;
using Obvevo.Core.Identity;
using Obvevo.Core.Licensing;
using Obvevo.Core.Pairing;
using Obvevo.Core.Protocol;
using Obvevo.Core.Screen.Api;
using Obvevo.Core.Settings;
using Obvevo.Core.Transfers;
using Obvevo.Core.Transport;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Obvevo.Mirror;
using Obvevo.Screen;
using Obvevo.Screen.MonitorVirtual;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Obvevo.App.ViewModels;

/// <summary>
/// A cortina do app: aparelhos, pareamento, transferências, licença,
/// espelho, monitor e arrasto.
/// </summary>
public partial class MainViewModel : ViewModelBase, IDisposable
{
    // A atualização do app nasce só quando alguém a pede; o Dispose desfaz as duas.
    private AtualizacaoDoApp? _atualizacao;
    private Atualizador? _atualizador;

    /// <summary>
    /// Set for about two seconds after Reconectar runs; the attribute makes ReconectarCommand
    /// re-query PodeReconectar, so the button is disabled meanwhile.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ReconectarCommand))]
    private bool reconectando;

    /// <summary>
    /// Written by AtualizarMonitorDaCortina: true when ScreenUi has no session. MonitorEmSessao is
    /// its inverse and is re-raised with it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MonitorEmSessao))]
    private bool monitorLivre;

    /// <summary>
    /// Stays empty while a monitor session is open; otherwise it holds the alert Cortina builds
    /// from the Screen phase, message and state line. TemAlertaDoMonitor is a non-empty test on it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TemAlertaDoMonitor))]
    private string alertaDoMonitor = string.Empty;

    [ObservableProperty]
    private Avalonia.Media.IBrush? corDaSessao;

    /// <summary>
    /// Empty unless the "other monitor" mode is on; AtualizarMonitorDaCortina picks which of three
    /// texts it shows.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TemLinhaDoOutroMonitor))]
    private string linhaDoOutroMonitor = string.Empty;

    [ObservableProperty]
    private Avalonia.Media.IBrush? corDaLinhaDoOutroMonitor;

    private readonly MdnsDiscovery _descoberta;
    private readonly DeviceIdentity _identidade;
    private readonly TrustStore _confianca;
    private readonly ControlServer _servidor;
    private readonly DispatcherTimer _relogio;
    private readonly IPAddress? _endereco;
    private readonly PairRequester _pedidor;
    private readonly PeerLink _ligacoes;
    private readonly ClipboardUniversal? _clipboard;
    /// <summary>
    /// The QR invitation in force. StartPairing sets it; CancelPairing and AoParear clear it. On
    /// expiry AtualizarPrazo drops only the QR and the server's copy, so EsperaAlguem then sees an
    /// expired invitation and stops reporting a wait.
    /// </summary>
    private PairingInvitation? _convite;
    /// <summary>
    /// Count of outgoing pair requests still waiting on the other side. RequestPairingAsync raises
    /// it before the await and lowers it in a finally block, so a request that throws still brings
    /// it back down.
    /// </summary>
    private int _pedidosDePareamento;
    /// <summary>
    /// The incoming request shown on the PairingIn page. Accept and Decline answer it and null it,
    /// so a second click has nothing to answer.
    /// </summary>
    private PendingPairRequest? _pedido;
    private readonly LicenseService _licenca;

    [ObservableProperty]
    private string status = string.Empty;

    [ObservableProperty]
    private Bitmap? qrImage;

    [ObservableProperty]
    private string pairingExpiry = string.Empty;

    [ObservableProperty]
    private OfferItem? currentOffer;

    [ObservableProperty]
    private string pairCode = string.Empty;

    [ObservableProperty]
    private string pairPeerName = string.Empty;

    [ObservableProperty]
    private string pairStatus = string.Empty;

    /// <summary>
    /// Paths held while the SendTo page asks which device should get them. ChooseTarget takes them
    /// and clears them; CancelSend only clears them.
    /// </summary>
    private IReadOnlyList<string> _aEnviar = Array.Empty<string>();

    // Quantas transferências terminadas ficam na lista de recentes.
    private const int TetoDeRecentes = 5;

    [ObservableProperty]
    private string licenseSummary = string.Empty;

    [ObservableProperty]
    private bool isEntitled;

    [ObservableProperty]
    private string licenseSerial = string.Empty;

    [ObservableProperty]
    private string serialInput = string.Empty;

    [ObservableProperty]
    private string activationError = string.Empty;

    [ObservableProperty]
    private bool isActivating;

    [ObservableProperty]
    private string licenseNotice = string.Empty;

    [ObservableProperty]
    private bool licenseUrgent;

    /// <summary>
    /// The source chosen in Pedir or PedirEspelho. It is kept for ChooseMirrorTarget and read by
    /// MirrorPrompt to phrase the question.
    /// </summary>
    private MirrorSource _origemPedida;
    private readonly ScreenAjustes _ajustesDoScreen;
    private readonly MotorDoScreen? _motorDoScreen;
    private readonly ArrastoAjustes _ajustesDoArrasto;
    private readonly ParesDoArrasto _paresDoArrasto;
    private IdiomaDosAjustes? _idioma;

    [ObservableProperty]
    private bool espelhoAberto;

    /// <summary>
    /// Built on first read. CriarAtualizacao also subscribes to property changes, which
    /// DescartarAtualizacao undoes only if this model was ever created.
    /// </summary>
    public AtualizacaoDoApp Atualizacao => _atualizacao ??= CriarAtualizacao();

    /// <summary>
    /// Há cópia no ar, espelho aberto ou monitor em uso? Reiniciar derrubaria
    /// qualquer um deles.
    /// </summary>
    public bool AlgoEmAndamento => HasActive || EspelhoAberto || ScreenUi.EmUso;

    /// <summary>A foto do trabalho em andamento, na hora em que se pergunta.</summary>
    internal AndamentoDoApp AndamentoAgora() => new(
        HasActive,
        EspelhoAberto,
        ScreenUi.EmUso ? NomeDoMonitor(ScreenUi.Sessao?.DisplayName) : null,
        ScreenUi.AguardandoConsentimento || ScreenUi.Convidando,
        Arrasto.Modelo.EmCurso,
        EsperaAlguem(Screen, _convite, _pedidosDePareamento > 0, DateTimeOffset.UtcNow),
        JanelaDoAppEmUso());

    /// <summary>A janela principal do app está em uso? Quem tem a janela responde.</summary>
    public Func<bool> JanelaDoAppEmUso { get; set; } = () => false;

    /// <summary>A tela da cortina espera a resposta de alguém? O convite vencido não espera.</summary>
    internal static bool EsperaAlguem(
        CurtainScreen tela, PairingInvitation? convite, bool pedindo, DateTimeOffset agora) =>
        tela switch
        {
            CurtainScreen.Devices => false,
            CurtainScreen.License => false,
            CurtainScreen.Pairing => convite is not null && !convite.IsExpired(agora),
            CurtainScreen.PairingOut => pedindo,
            _ => true,   // Offer, PairingIn, SendTo, MirrorTo pedem decisão
        };

    /// <summary>
    /// Blank or whitespace names fall back to "tablet": null gives "tablet", and "Sala" stays
    /// "Sala".
    /// </summary>
    internal static string NomeDoMonitor(string? nome) =>
        string.IsNullOrWhiteSpace(nome) ? "tablet" : nome;

    /// <summary>
    /// Reuses an Atualizador if one already exists. The model reads the work-in-progress snapshot
    /// through AndamentoAgora whenever it asks. Property changes on this object and on ScreenUi
    /// prompt it to ask again.
    /// </summary>
    private AtualizacaoDoApp CriarAtualizacao()
    {
        AtualizacaoDoApp modelo = new(
            Settings,
            _atualizador ??= new Atualizador(),
            acao => Dispatcher.UIThread.Post(acao));
        // A method group, not a value: every call builds a fresh AndamentoDoApp from the current
        // state.
        modelo.Andamento = AndamentoAgora;
        PropertyChanged += AoMudarOAndamentoDaAtualizacao;
        ScreenUi.PropertyChanged += AoMudarOAndamentoDaAtualizacao;
        return modelo;
    }

    private void AoMudarOAndamentoDaAtualizacao(object? quem, System.ComponentModel.PropertyChangedEventArgs evento)
    {
        // Elas mudam juntas aos montes; reler só na que importa.
        if (evento.PropertyName is nameof(HasActive) or nameof(EspelhoAberto)
            or nameof(Screen) or nameof(ScreenUi.Fase) or nameof(ScreenUi.Convidando))
        {
            // _atualizacao is assigned only after CriarAtualizacao returns, so the null check
            // covers any event raised in that gap.
            _atualizacao?.AndamentoMudou();
        }
    }

    private void DescartarAtualizacao()
    {
        // Only CriarAtualizacao subscribes this handler, so unsubscribing is skipped when the
        // model was never built. The Atualizador is disposed whenever it exists.
        if (_atualizacao is not null)
        {
            PropertyChanged -= AoMudarOAndamentoDaAtualizacao;
            ScreenUi.PropertyChanged -= AoMudarOAndamentoDaAtualizacao;
        }
        _atualizacao?.Dispose();
        _atualizador?.Dispose();
    }

    /// <summary>Os rótulos da cortina.</summary>
    public CortinaRotulos C { get; } = new();

    /// <summary>Os rótulos do app.</summary>
    public AppRotulos R { get; } = new();

    /// <summary>A escolha de idioma dos Ajustes; vale ao reiniciar.</summary>
    public IdiomaDosAjustes Idioma => _idioma ??= CriarIdioma();

    /// <summary>
    /// Builds the language choice from the stored setting. Picking a language writes the setting,
    /// which takes effect on restart. It also subscribes so that the choice's EmAndamento flag
    /// follows AlgoEmAndamento.
    /// </summary>
    private IdiomaDosAjustes CriarIdioma()
    {
        IdiomaDosAjustes idioma = new(
            IdiomaDoApp.Ler(Settings.Idioma),
            ScreenTextos.EmIngles,
            IdiomaDoApp.SistemaEmIngles,
            escolha =>
            {
                Settings.Idioma = IdiomaDoApp.Guardado(escolha);
                Diagnostico.Escrever("idioma: escolhido " + IdiomaDoApp.Guardado(escolha) + ", vale ao reiniciar");
            });
        PropertyChanged += AoMudarAlgoEmAndamento;
        ScreenUi.PropertyChanged += AoMudarAlgoEmAndamento;
        // Assigned before AtualizarAndamento, which does nothing while _idioma is null; otherwise
        // the first EmAndamento value would wait for the next change.
        _idioma = idioma;
        AtualizarAndamento();
        return idioma;
    }

    private void AoMudarAlgoEmAndamento(object? quem, System.ComponentModel.PropertyChangedEventArgs evento)
    {
        // Only HasActive and ScreenUi.EmUso are watched here. EspelhoAberto reaches
        // AtualizarAndamento through OnEspelhoAbertoChanged instead.
        if (evento.PropertyName is nameof(HasActive) or nameof(ScreenUi.EmUso))
        {
            AtualizarAndamento();
        }
    }

    private void AtualizarAndamento()
    {
        if (_idioma is { } idioma)
        {
            idioma.EmAndamento = AlgoEmAndamento;
        }
    }

    /// <summary>A cortina pediu para sair: a janela fecha.</summary>
    public event Action? FecharCortinaPedido;

    /// <summary>
    /// Pediram o "Sobre": quem escuta monta a janela com <see cref="CriarSobre"/>.
    /// </summary>
    public event Action? SobreRequested;

    /// <summary>Os dados da janela Sobre, na hora em que alguém pede.</summary>
    public SobreDaJanela CriarSobre() => new(DeviceId);

    // ── Cabeçalho da cortina ─────────────────────────────────────────────────
    private FaseDoServidor FaseDoServidor => _servidor is { Port: > 0 } ? FaseDoServidor.NoAr : FaseDoServidor.Iniciando;

    /// <summary>
    /// Counts distinct device ids, so a device with more than one trust entry counts once: entries
    /// for A, A and B give 2.
    /// </summary>
    private int Pareados =>
        _confianca.All.Select(p => p.DeviceId).Distinct(StringComparer.Ordinal).Count();

    /// <summary>
    /// Gives 0 while _servidor is still unassigned during construction, like the other null-guarded
    /// header reads.
    /// </summary>
    private int QuantosConectados => _servidor?.ConnectedPeers.Count ?? 0;

    /// <summary>
    /// With no server yet, the title is built from an empty target list.
    /// </summary>
    public string TituloDaCortina => Cortina.Titulo(_servidor is null
        ? Array.Empty<SendTargetItem>()
        : ClipboardTargets);

    /// <summary>
    /// Port 0 is passed when there is no server; FaseDoServidor treats any port above 0 as on the
    /// air.
    /// </summary>
    public string LinhaDaCortina =>
        Cortina.LinhaDeEstado(FaseDoServidor, _servidor?.Port ?? 0, Pareados, QuantosConectados);

    // O símbolo do cabeçalho acompanha o estado; aqui ele vira a cor do glifo
    // e do ponto ao lado do nome.
    public string GlifoDaCortina => Cortina.GlifoDoCabecalho(FaseDoServidor, QuantosConectados);

    /// <summary>
    /// Glyph and dot colours go through Pincel, which maps each TomDaCortina to a brush.
    /// </summary>
    public Avalonia.Media.IBrush CorDoGlifoDaCortina => Pincel(Cortina.TomDoGlifo(FaseDoServidor, QuantosConectados));

    public Avalonia.Media.IBrush CorDoPontoDaCortina => Pincel(Cortina.TomDoPonto(FaseDoServidor, QuantosConectados));

    /// <summary>
    /// O botão da cortina para reconectar: derruba as sessões paradas,
    /// reanuncia o PC e refaz a busca na rede.
    /// </summary>
    [RelayCommand(CanExecute = nameof(PodeReconectar))]
    private void Reconectar()
    {
        // A guard in addition to CanExecute, in case the method is reached while a previous press
        // is still within its two seconds.
        if (Reconectando)
        {
            return;
        }

        // Setting the flag disables the command at once, through NotifyCanExecuteChangedFor.
        Reconectando = true;

        // Derruba as ligações paradas primeiro: o aparelho reconhece o PC de
        // volta quando ele abre uma nova.
        int derrubadas = _servidor!.DerrubarSessoes();
        // The count of dropped sessions goes only to the diagnostics log.
        Diagnostico.Escrever($"reconexão forçada pela cortina: {derrubadas} sessão(ões)");

        // The PC re-announces itself and discovery browses again after the sessions drop, so both
        // sides can find each other anew.
        Anunciar();
        _descoberta!.Rebrowse();
        // The flag clears on the UI thread two seconds later; any press in between is refused.
        DispatcherTimer.RunOnce(() => Reconectando = false, TimeSpan.FromSeconds(2));
    }

    private bool PodeReconectar() => !Reconectando;

    /// <summary>
    /// Every header property is computed from server and trust state that raises no notification of
    /// its own here, so all five are re-raised together.
    /// </summary>
    private void AtualizarCabecalhoDaCortina()
    {
        OnPropertyChanged(nameof(TituloDaCortina));
        OnPropertyChanged(nameof(LinhaDaCortina));
        OnPropertyChanged(nameof(GlifoDaCortina));
        OnPropertyChanged(nameof(CorDoGlifoDaCortina));
        OnPropertyChanged(nameof(CorDoPontoDaCortina));
    }

    // ── Aviso de licença da cortina ──────────────────────────────────────────
    public string GlifoDoAvisoDeLicenca =>
        LicenseUrgent ? "\uE72E" : "\uE917";   // ⚠ info círculo

    /// <summary>
    /// Warning colours appear only while LicenseUrgent is set; OnLicenseUrgentChanged re-raises all
    /// three license-notice properties.
    /// </summary>
    public Avalonia.Media.IBrush CorDoGlifoDoAvisoDeLicenca =>
        LicenseUrgent ? Nocturne.Semantic.WarningBrush : Nocturne.Text.TertiaryBrush;

    // Superfície de aviso só quando há urgência.
    public Avalonia.Media.IBrush FundoDoAvisoDeLicenca =>
        LicenseUrgent ? Nocturne.Semantic.WarningSurfaceBrush : Nocturne.Surfaces.RaisedBrush;

    /// <summary>
    /// Os recentes que a cortina mostra; a regra mora em <see cref="Cortina.OsRecentes{T}"/>.
    /// </summary>
    public ObservableCollection<TransferItem> RecentesDaCortina { get; } = new();

    /// <summary>
    /// Runs on every change to Recent. The curtain copy is rebuilt only when Cortina.OsRecentes
    /// returns a sequence that differs item by item, which avoids Clear/Add churn in the bound
    /// list.
    /// </summary>
    private void RefazerRecentesDaCortina()
    {
        IReadOnlyList<TransferItem> novos = Cortina.OsRecentes(Recent);
        if (novos.SequenceEqual(RecentesDaCortina))
        {
            return;
        }

        RecentesDaCortina.Clear();
        foreach (TransferItem item in novos)
        {
            RecentesDaCortina.Add(item);
        }
    }

    /// <summary>Abre o que chegou. Se o arquivo sumiu, mostra a pasta.</summary>
    [RelayCommand]
    private void AbrirRecente(TransferItem? item)
    {
        // Items that cannot be opened, or have no path, are ignored.
        if (item is not { CanOpen: true, Path: { } caminho })
        {
            return;
        }

        // An existing file is opened with its default handler. If that throws a Win32 or
        // invalid-operation error, or the file is gone, MostrarOndeEstava shows where it was
        // instead.
        if (File.Exists(caminho))
        {
            try
            {
                Process.Start(new ProcessStartInfo(caminho) { UseShellExecute = true });
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                Diagnostico.Escrever("recentes: o Windows não abriu o arquivo: " + ex.Message);
                MostrarOndeEstava(caminho);
            }
        }
        else
        {
            MostrarOndeEstava(caminho);
        }
    }

    [RelayCommand]
    private void MostrarRecente(TransferItem? item)
    {
        if (item is { CanOpen: true, Path: { } caminho })
        {
            MostrarOndeEstava(caminho);
        }
    }

    /// <summary>
    /// Copia o caminho, mesmo depois do arquivo ter ido embora, como
    /// conteúdo sensível da área de transferência.
    /// </summary>
    [RelayCommand]
    private void CopiarCaminho(TransferItem? item)
    {
        // Copying needs the Windows clipboard class, so on other systems the command returns
        // without doing anything.
        if (item is not { CanOpen: true, Path: { } caminho } || !OperatingSystem.IsWindows())
        {
            return;
        }

        // A false result means the clipboard was busy; this is logged and not retried.
        if (!new AreaDeTransferenciaDoWindows().EscreverSensivel(caminho))
        {
            Diagnostico.Escrever("recentes: a área de transferência estava ocupada; o caminho não foi copiado");
        }
    }

    /// <summary>
    /// Falls back in steps. It selects the file in Explorer if the file exists, otherwise opens its
    /// parent folder if that exists, otherwise opens the downloads folder. The downloads folder
    /// also opens if opening the parent fails. E.g. C:\x\a.txt deleted but C:\x present opens C:\x.
    /// </summary>
    private void MostrarOndeEstava(string caminho)
    {
        if (File.Exists(caminho))
        {
            Revelar(caminho);
            return;
        }

        string? pasta = Path.GetDirectoryName(caminho);
        if (pasta is not null && Directory.Exists(pasta))
        {
            try
            {
                Process.Start(new ProcessStartInfo(pasta) { UseShellExecute = true });
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                Diagnostico.Escrever("recentes: o Explorador não abriu a pasta: " + ex.Message);
                OpenDownloads();
            }
        }
        else
        {
            // OpenDownloads creates the folder first, so this works even if the downloads folder
            // was removed.
            OpenDownloads();
        }
    }

    // ── Itens da cortina ─────────────────────────────────────────────────────

    /// <summary>Parear aparelho — a janela do QR.</summary>
    public ItemDaCortina ItemParear { get; private set; } = null!;

    /// <summary>Transferências.</summary>
    public ItemDaCortina ItemTransferencias { get; private set; } = null!;

    /// <summary>Enviar área de transferência — toca envia, seta abre a lista.</summary>
    public ItemDaCortina ItemDoClipboard { get; private set; } = null!;

    /// <summary>Espelhar tela — toca espelha, seta abre a lista.</summary>
    public ItemDaCortina ItemDoEspelho { get; private set; } = null!;

    /// <summary>Usar a câmera do celular — toca usa, seta abre a lista.</summary>
    public ItemDaCortina ItemDaCamera { get; private set; } = null!;

    /// <summary>Abre a página de organizar os aparelhos do arrasto.</summary>
    public ItemDaCortina ItemDoOrganizarNaCortina { get; private set; } = null!;

    /// <summary>Usar o tablet como monitor — toca usa, seta abre a lista.</summary>
    public ItemDaCortina ItemDoMonitor { get; private set; } = null!;

    /// <summary>Abrir os Ajustes do Screen — quando a licença dele acabou.</summary>
    public ItemDaCortina ItemAbrirAjustesDoMonitor { get; private set; } = null!;

    /// <summary>Monitor: espelhar o que aparece na tela do PC.</summary>
    public ItemDaCortina ItemModoEspelhar { get; private set; } = null!;

    /// <summary>Monitor: dar ao aparelho outro monitor do PC.</summary>
    public ItemDaCortina ItemModoOutroMonitor { get; private set; } = null!;

    /// <summary>Monitor: trazer de volta as janelas soltas no monitor virtual.</summary>
    public ItemDaCortina ItemTrazerJanelas { get; private set; } = null!;

    /// <summary>Monitor: encerrar a sessão.</summary>
    public ItemDaCortina ItemDesconectarMonitor { get; private set; } = null!;

    /// <summary>Monitor: organizar os monitores.</summary>
    public ItemDaCortina ItemOrganizarMonitores { get; private set; } = null!;

    /// <summary>
    /// Raises SobreRequested; the listener builds the window from CriarSobre.
    /// </summary>
    public ItemDaCortina ItemSobre { get; private set; } = null!;

    /// <summary>
    /// Runs Quit, which raises QuitRequested for the window to handle.
    /// </summary>
    public ItemDaCortina ItemSair { get; private set; } = null!;

    /// <summary>Os itens que abrem uma lista: abrir um fecha os outros.</summary>
    private IEnumerable<ItemDaCortina> ItensComLista =>
        new[] { ItemDoClipboard, ItemDoEspelho, ItemDaCamera, ItemDoMonitor };

    // Criados antes de tudo: os rótulos chegam depois, em RotularItensDaCortina.
    private void CriarItensDaCortina()
    {
        // Every item starts with an empty label, and RotularItensDaCortina fills them on each
        // refresh. Simple items run an action. Items built with the constructor receive the id
        // picked from their list, plus FecharOutrasListas, which collapses every other list item
        // when given the one that opened.
        ItemParear = ItemDaCortina.Simples("\uED14", string.Empty, StartPairing);
        ItemTransferencias = ItemDaCortina.Simples("\uE8CB", string.Empty, OpenTransfers);

        ItemDoClipboard = new ItemDaCortina(
            "\uE77F",
            string.Empty,
            EnviarClipboardDaCortina,
            FecharOutrasListas);

        // Mirror and camera share one target list and differ only in the MirrorSource they pass to
        // PedirEspelho.
        ItemDoEspelho = new ItemDaCortina(
            "\uEBC6",
            string.Empty,
            id => PedirEspelho(id, MirrorSource.Screen),
            FecharOutrasListas);
        ItemDaCamera = new ItemDaCortina(
            "\uE8B8",
            string.Empty,
            id => PedirEspelho(id, MirrorSource.Camera),
            FecharOutrasListas);

        // Only raises OrganizarRequested; whoever listens opens the organizer page.
        ItemDoOrganizarNaCortina = ItemDaCortina.Simples("\uE8A9", string.Empty, () => OrganizarRequested?.Invoke());

        // Monitor — usar o tablet como monitor (o Screen) e os dois modos do PC.
        ItemDoMonitor = new ItemDaCortina(
            "\uE7F4",
            string.Empty,
            UsarTabletDaCortina,
            FecharOutrasListas);
        // AtualizarMonitorDaCortina shows this item only while no session is open and the Screen
        // licence has ended.
        ItemAbrirAjustesDoMonitor = ItemDaCortina.Simples(
            "\uE713", string.Empty, () => ScreenUi.AbrirAjustesCommand.Execute(null));
        // The two mode items start without a glyph. AtualizarMonitorDaCortina gives one glyph to
        // whichever mode ScreenUi reports as active and clears the other.
        ItemModoEspelhar = ItemDaCortina.Simples(string.Empty, string.Empty,
            () => ScreenUi.UsarEspelhoCommand.Execute(null));
        ItemModoOutroMonitor = ItemDaCortina.Simples(string.Empty, string.Empty,
            () => ScreenUi.UsarOutroMonitorCommand.Execute(null));
        ItemTrazerJanelas = ItemDaCortina.Simples(
            "\uE7A7", string.Empty, () => ScreenUi.TrazerJanelasCommand.Execute(null));
        ItemDesconectarMonitor = ItemDaCortina.Simples(
            "\uEA14", string.Empty, () => ScreenUi.DesconectarMonitorCommand.Execute(null));
        ItemOrganizarMonitores = ItemDaCortina.Simples(
            "\uE8A9", string.Empty, () => ScreenUi.OrganizarMonitoresCommand.Execute(null));

        ItemSobre = ItemDaCortina.Simples("\uE946", string.Empty, () => SobreRequested?.Invoke());

        // Quit raises QuitRequested.
        ItemSair = ItemDaCortina.Simples("\uE7E8", string.Empty, Quit);
    }

    /// <summary>
    /// Labels are re-read from the text tables on each AtualizarCortina, so they follow whatever
    /// those tables return at that moment.
    /// </summary>
    private void RotularItensDaCortina()
    {
        ItemParear.Rotulo = CortinaTextos.T("Parear aparelho…");
        ItemTransferencias.Rotulo = CortinaTextos.T("Transferências");
        ItemDoClipboard.Rotulo = CortinaTextos.T("Enviar área de transferência");
        ItemDoEspelho.Rotulo = CortinaTextos.T("Espelhar tela");
        ItemDaCamera.Rotulo = CortinaTextos.T("Usar a câmera do celular");
        ItemDoOrganizarNaCortina.Rotulo = ArrastoTextos.T("Organizar aparelhos…");
        ItemDoMonitor.Rotulo = ScreenTextos.T("Usar o tablet como monitor");
        ItemAbrirAjustesDoMonitor.Rotulo = ScreenTextos.T("Abrir Ajustes");
        ItemModoEspelhar.Rotulo = ScreenTextos.T("Espelhar a tela principal");
        ItemModoOutroMonitor.Rotulo = ScreenTextos.T("Usar outro monitor do PC");
        ItemTrazerJanelas.Rotulo = ScreenTextos.T("Trazer as janelas para a tela principal");
        ItemDesconectarMonitor.Rotulo = ScreenTextos.T("Desconectar o monitor");
        ItemOrganizarMonitores.Rotulo = ScreenTextos.T("Organizar monitores…");
        ItemSobre.Rotulo = CortinaTextos.T("Sobre o Obvevo");
        ItemSair.Rotulo = CortinaTextos.T("Sair");
    }

    /// <summary>Uma lista por vez: as outras fecham.</summary>
    private void FecharOutrasListas(ItemDaCortina aberto)
    {
        // Every list item except the one passed in is collapsed; the one passed in keeps its
        // state.
        foreach (ItemDaCortina item in ItensComLista)
        {
            if (item != aberto)
            {
                item.Expandido = false;
            }
        }
    }

    /// <summary>
    /// A cortina abriu: as listas voltam fechadas e os itens se alinham ao
    /// estado de agora.
    /// </summary>
    public void AoAbrirCortina()
    {
        // Every list starts collapsed each time the curtain opens.
        foreach (ItemDaCortina item in ItensComLista)
        {
            item.Expandido = false;
        }

        // O tablet ou a conexão podem ter mudado com a cortina fechada.
        ScreenUi.Atualizar();

        // Refreshes labels, header, targets, organizer and monitor from the current state.
        AtualizarCortina();
    }

    /// <summary>
    /// Os itens acompanham a conexão: rótulos, cabeçalho, listas de alvos,
    /// o organizador e o monitor.
    /// </summary>
    public void AtualizarCortina()
    {
        // Returns until both the server and the items exist, because this can be reached through
        // events wired during construction.
        if (_servidor is null || ItemParear is null)
        {
            return;
        }

        RotularItensDaCortina();

        AtualizarCabecalhoDaCortina();

        var alvosDeClipboard = ClipboardTargets;
        // ClipboardTargets builds a new list on each read, so it is read once here.
        ItemDoClipboard.Aplicar(Cortina.Clipboard(alvosDeClipboard));

        var alvosDeEspelho = AlvosDeEspelho();
        // Mirror and camera get the same state, built from the Android-only mirror targets and the
        // connected count.
        ItemDoEspelho.Aplicar(Cortina.Espelho(alvosDeEspelho, QuantosConectados));
        ItemDaCamera.Aplicar(Cortina.Espelho(alvosDeEspelho, QuantosConectados));

        // The organizer item is visible only when the tray model says so. It is highlighted
        // according to whether the arrangement has an edge.
        BandejaDoArrasto.Item organizar = ItemDoOrganizar();
        ItemDoOrganizarNaCortina.Visivel = organizar.Visivel;
        ItemDoOrganizarNaCortina.Destaque = Cortina.DestaqueDoOrganizar(organizar.SemBorda);

        // The monitor section is refreshed last, from ScreenUi.
        AtualizarMonitorDaCortina();
    }

    /// <summary>
    /// Manda a área de transferência a um aparelho, ou a todos ("all"), e
    /// fecha a cortina.
    /// </summary>
    private void EnviarClipboardDaCortina(string id)
    {
        // "all" expands to every connected target in Cortina.NaOrdem order; any other id is sent
        // to alone. E.g. "all" with A and B connected gives both ids.
        IReadOnlyList<string> destinos = id == "all"
            ? [.. Cortina.NaOrdem(ClipboardTargets).Select(t => t.DeviceId)]
            : [id];

        EnviarAreaDeTransferencia(destinos);
        // The curtain closes straight away; the read and send continue in the background inside
        // EnviarAreaDeTransferencia.
        FecharCortinaPedido?.Invoke();
    }

    /// <summary>
    /// Espelhar/câmera a partir da cortina, para o aparelho escolhido na
    /// lista. Se ele não está mais entre os alvos, a cortina se atualiza.
    /// </summary>
    private void PedirEspelho(string deviceId, MirrorSource origem)
    {
        // The licence is checked before the target, so an unlicensed click opens the License page
        // whatever was chosen.
        if (!ExigirLicenca("espelhamento"))
        {
            return;
        }

        // The list may be stale when the click arrives. A device no longer connected, or not
        // Android in the trust store, gives null, and the curtain is rebuilt instead of sending a
        // request.
        SendTargetItem? alvo = AlvosDeEspelho().FirstOrDefault(a => a.DeviceId == deviceId);
        if (alvo is null)
        {
            AtualizarCortina();
            return;
        }

        // Stored so MirrorPrompt and later choices refer to this same source.
        _origemPedida = origem;
        MirrorRequested?.Invoke(alvo.DeviceId, alvo.DisplayName, origem);
    }

    /// <summary>O pedido da cortina executa o mesmo comando da página do Screen.</summary>
    private void UsarTabletDaCortina(string deviceId)
    {
        // A device that is no longer among ScreenUi's tablets is ignored without a message.
        ScreenTabletItem? tablet = ScreenUi.Tablets.FirstOrDefault(t => t.DeviceId == deviceId);
        if (tablet is not null)
        {
            ScreenUi.UsarTabletCommand.Execute(tablet);
        }
    }

    /// <summary>Há sessão de monitor em curso.</summary>
    public bool MonitorEmSessao => !MonitorLivre;

    /// <summary>
    /// Read by the view to show or hide the monitor alert.
    /// </summary>
    public bool TemAlertaDoMonitor => AlertaDoMonitor.Length > 0;

    /// <summary>
    /// Read by the view to show or hide the line under the "other monitor" mode.
    /// </summary>
    public bool TemLinhaDoOutroMonitor => LinhaDoOutroMonitor.Length > 0;

    /// <summary>
    /// Copies ScreenUi's state into curtain fields. It runs on every ScreenUi property change
    /// (AoMudarScreen) and on each AtualizarCortina.
    /// </summary>
    private void AtualizarMonitorDaCortina()
    {
        if (ItemDoMonitor is null)
        {
            return;
        }

        ScreenViewModel p = ScreenUi;

        // "Free" means ScreenUi has no session object, whatever its phase.
        bool livre = p.Sessao is null;
        MonitorLivre = livre;
        ItemDoMonitor.Aplicar(Cortina.Monitor(p.Tablets, p.Convidando));

        // Alerts show only with no session; during a session the state is carried by CorDaSessao
        // instead.
        AlertaDoMonitor = livre
            ? Cortina.AlertaDoMonitor(p.Fase, p.Mensagem, p.LinhaDeEstado)
            : string.Empty;

        // Licença acabou: o item vira o atalho para os Ajustes do Screen.
        ItemAbrirAjustesDoMonitor.Visivel = livre && p.LicencaAcabou;

        // The session colour follows the Screen phase through Cortina.TomDaSessao and Pincel.
        CorDaSessao = Pincel(Cortina.TomDaSessao(p.Fase));

        ItemModoEspelhar.Glifo = p.ModoEspelhar ? "\uE73E" : string.Empty;
        ItemModoOutroMonitor.Glifo = p.ModoOutroMonitor ? "\uE73E" : string.Empty;
        // With the mode off, the line is empty, which hides it. With the mode on, a ready virtual
        // monitor gives the "ready" text, a real second monitor gives its name, and neither gives
        // the "no other monitor" text.
        LinhaDoOutroMonitor = !p.ModoOutroMonitor
            ? string.Empty
            : p.MonitorVirtualPronto
                ? ScreenTextos.T("Monitor virtual pronto. Ele aparece quando o tablet estender a tela.")
                : p.TemOutroMonitor
                    ? p.NomeDoOutroMonitor
                    : ScreenTextos.T("Nenhum outro monitor neste PC");
        // The warning colour applies only when there is neither another monitor nor a ready
        // virtual one.
        CorDaLinhaDoOutroMonitor = p.TemOutroMonitorOuPronto
            ? Nocturne.Text.FaintBrush
            : Nocturne.Semantic.WarningBrush;

        // The "bring windows back" item follows ScreenUi.PodeTrazerJanelas.
        ItemTrazerJanelas.Visivel = p.PodeTrazerJanelas;
    }

    private void AoMudarScreen(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        AtualizarMonitorDaCortina();
    }

    /// <summary>
    /// Any tone not listed falls to the tertiary text brush.
    /// </summary>
    private static Avalonia.Media.IBrush Pincel(TomDaCortina tom) => tom switch
    {
        TomDaCortina.Neutro => Nocturne.Neutral.S600Brush,
        TomDaCortina.Acento => Nocturne.Accent.S300Brush,
        TomDaCortina.Positivo => Nocturne.Semantic.PositiveBrush,
        TomDaCortina.Aviso => Nocturne.Semantic.WarningBrush,
        TomDaCortina.Negativo => Nocturne.Semantic.NegativeBrush,
        _ => Nocturne.Text.TertiaryBrush,
    };

    /// <summary>O convite do pareamento em vigor (null fora do pareamento).</summary>
    internal PairingInvitation? ConviteAtual => _convite;

    public AppSettings Settings { get; }

    /// <summary>
    /// Devices seen on the network by discovery, added by AoAchar and emptied by RescanDevices;
    /// paired or not.
    /// </summary>
    public ObservableCollection<DeviceItem> Devices { get; } = new();

    /// <summary>Transfers still moving, at the top (download and upload).</summary>
    public ObservableCollection<TransferItem> Active { get; } = new();

    /// <summary>The latest finished transfers (received and sent).</summary>
    public ObservableCollection<TransferItem> Recent { get; } = new();

    // ── Curtain: which screen is showing ─────────────────────────────────────
    [ObservableProperty]
    private CurtainScreen screen = CurtainScreen.Devices;

    public bool ShowingSendTo => Screen == CurtainScreen.SendTo;

    public bool ShowingMirrorTo => Screen == CurtainScreen.MirrorTo;

    public bool ShowingLicense => Screen == CurtainScreen.License;

    public bool ShowingDevices => Screen == CurtainScreen.Devices;

    public bool ShowingPairing => Screen == CurtainScreen.Pairing;

    public bool ShowingOffer => Screen == CurtainScreen.Offer;

    public bool ShowingPairingOut => Screen == CurtainScreen.PairingOut;

    public bool ShowingPairingIn => Screen == CurtainScreen.PairingIn;

    public ObservableCollection<SendTargetItem> SendTargets { get; } = new();

    public ObservableCollection<SendTargetItem> MirrorTargets { get; } = new();

    /// <summary>
    /// Every Status change is written to the diagnostics log, so the English and Portuguese status
    /// lines also serve as a trace.
    /// </summary>
    partial void OnStatusChanged(string value) => Diagnostico.Escrever("estado: " + value);

    /// <summary>
    /// All Showing* flags are computed from Screen, so each change re-raises all eight.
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

        // Voltar aos aparelhos encerra a decisão; qualquer outra tela pede uma.
        if (value == CurtainScreen.Devices)
        {
            DecisionEnded?.Invoke();
        }
        else
        {
            // Any page other than Devices, License included, raises DecisionNeeded.
            DecisionNeeded?.Invoke();
        }
    }

    partial void OnLicenseSerialChanged(string value) => OnPropertyChanged(nameof(HasLicenseSerial));

    partial void OnActivationErrorChanged(string value) => OnPropertyChanged(nameof(HasActivationError));

    partial void OnLicenseNoticeChanged(string value) => OnPropertyChanged(nameof(HasLicenseNotice));

    partial void OnLicenseUrgentChanged(bool value)
    {
        OnPropertyChanged(nameof(GlifoDoAvisoDeLicenca));
        OnPropertyChanged(nameof(CorDoGlifoDoAvisoDeLicenca));
        OnPropertyChanged(nameof(FundoDoAvisoDeLicenca));
    }

    /// <summary>
    /// Opening or closing the mirror changes AlgoEmAndamento, so the language item's EmAndamento
    /// flag is refreshed.
    /// </summary>
    partial void OnEspelhoAbertoChanged(bool value) => AtualizarAndamento();

    // ── Envio ────────────────────────────────────────────────────────────────
    public bool CanSend => _servidor.ConnectedPeers.Count > 0;
    /// <summary>
    /// HasActive, HasRecent and HasTransfers are computed, so every change to Active or Recent is
    /// followed by explicit OnPropertyChanged calls.
    /// </summary>
    public bool HasActive => Active.Count > 0;
    public bool HasRecent => Recent.Count > 0;
    public bool HasTransfers => HasActive || HasRecent;
    /// <summary>
    /// Accent while a transfer is active, positive when any device is seen, faint otherwise;
    /// NotificarCabecalho re-raises it.
    /// </summary>
    public Avalonia.Media.IBrush StatusBrush => HasActive
        ? Nocturne.Accent.S300Brush
        : (HasDevices ? Nocturne.Semantic.PositiveBrush : Nocturne.Text.FaintBrush);

    /// <summary>Who the files go to.</summary>
    public string DestinationText => _servidor.ConnectedPeers.Count switch
    {
        0 => CortinaTextos.T("Nenhum aparelho conectado"),
        1 => AppTextos.F("Enviando para %s", _servidor.ConnectedPeers[0].Item2),
        var n => AppTextos.F("%s aparelhos conectados", n),
    };

    /// <summary>
    /// Re-raised by NotificarEnvio together with CanSend and DestinationText.
    /// </summary>
    public Avalonia.Media.IBrush DestinationBrush =>
        CanSend ? Nocturne.Semantic.PositiveBrush : Nocturne.Neutral.S600Brush;

    /// <summary>
    /// The hint is chosen by CanSend before translation, so it switches when NotificarEnvio
    /// re-raises EmptyHint.
    /// </summary>
    public string EmptyHint => AppTextos.T(CanSend
        ? "Ou use “Escolher arquivos…”. O que você receber também aparece aqui."
        : "Conecte um aparelho para começar a enviar.");

    /// <summary>
    /// Removes one transfer from the "recent" list.
    /// </summary>
    [RelayCommand]
    private void Dismiss(TransferItem? item)
    {
        if (item is null)
        {
            return;
        }

        // Only Recent is touched; an item still in Active stays there.
        Recent.Remove(item);
        OnPropertyChanged(nameof(HasRecent));
        OnPropertyChanged(nameof(HasTransfers));
    }

    /// <summary>The overlay asks the shell to bring the full Transfers view up.</summary>
    public event Action? TransfersRequested;

    [RelayCommand]
    private void OpenTransfers()
    {
        TransfersRequested?.Invoke();
    }

    // ── Paired / Available ───────────────────────────────────────────────────
    public bool HasDevices => Devices.Count > 0;
    public bool HasTrusted => Trusted.Count > 0;

    /// <summary>
    /// Rebuilt by RecarregarPareados, newest pairing first.
    /// </summary>
    public ObservableCollection<TrustedItem> Trusted { get; } = new();

    // ── Offer flow ───────────────────────────────────────────────────────────
    public ObservableCollection<OfferedFileItem> OfferFiles { get; } = new();

    /// <summary>
    /// Not tied to CurrentOffer by an attribute, so AoOferecer and AoRenomearPar raise it by hand.
    /// </summary>
    public string OfferFrom => CurrentOffer is null ? string.Empty : AppTextos.F("de %s", CurrentOffer.PeerName);

    /// <summary>
    /// Equal values are ignored; a new name is stored in Settings and notified.
    /// </summary>
    public string DisplayName
    {
        get => Settings.DisplayName;
        set
        {
            if (value != Settings.DisplayName)
            {
                Settings.DisplayName = value;
                OnPropertyChanged(nameof(DisplayName));
            }
        }
    }

    public string DownloadsPath
    {
        get => Settings.DownloadsPath;
        set
        {
            if (value != Settings.DownloadsPath)
            {
                Settings.DownloadsPath = value;
                OnPropertyChanged(nameof(DownloadsPath));
            }
        }
    }

    /// <summary>
    /// Not kept in Settings: it reads and writes the Windows start-up entry directly. Other systems
    /// read false and ignore writes.
    /// </summary>
    public bool StartWithWindows
    {
        get => OperatingSystem.IsWindows() && InicioComOWindows.Ativo;
        set
        {
            if (!OperatingSystem.IsWindows())
            {
                return;
            }

            InicioComOWindows.Definir(value);
            OnPropertyChanged(nameof(StartWithWindows));
        }
    }

    public bool AutoAccept
    {
        get => Settings.AutoAccept;
        set
        {
            if (value != Settings.AutoAccept)
            {
                Settings.AutoAccept = value;
                OnPropertyChanged(nameof(AutoAccept));
            }
        }
    }

    public bool RevealOnReceive
    {
        get => Settings.RevealOnReceive;
        set
        {
            if (value != Settings.RevealOnReceive)
            {
                Settings.RevealOnReceive = value;
                OnPropertyChanged(nameof(RevealOnReceive));
            }
        }
    }

    /// <summary>
    /// Each real change is logged as on or off before notifying.
    /// </summary>
    public bool UniversalClipboard
    {
        get => Settings.UniversalClipboard;
        set
        {
            if (value != Settings.UniversalClipboard)
            {
                Settings.UniversalClipboard = value;
                Diagnostico.Escrever("área de transferência universal " + (value ? "ligada" : "desligada"));
                OnPropertyChanged(nameof(UniversalClipboard));
            }
        }
    }

    public string DeviceId => _identidade.DeviceId;
    /// <summary>
    /// The identity fingerprint shown as lowercase hex.
    /// </summary>
    public string Fingerprint => Convert.ToHexStringLower(_identidade.Fingerprint);

    public MainViewModel()
    {
        // Items are created first so the fields exist before any wiring below can refresh the
        // curtain; labels are set later.
        CriarItensDaCortina();

        _identidade = DeviceIdentity.LoadOrCreate();
        _confianca = new TrustStore(TrustStore.DefaultPath);
        Settings = new AppSettings();
        // May be null when no IPv4 route is found; Anunciar then does nothing, and invitations
        // carry no host.
        _endereco = EnderecoLocal();
        // O Screen sobe antes do servidor: o servidor recebe o host dele.
        _ajustesDoScreen = new ScreenAjustes(ScreenAjustes.DefaultPath);
        // ScreenUi gets TabletsDoScreen, which returns an empty list while _servidor is still
        // unassigned, since the server is built after it.
        ScreenUi = new ScreenViewModel(
            _ajustesDoScreen, OperatingSystem.IsWindows() ? new SaidasDoWindows() : SemSaidas.Instancia, TabletsDoScreen,
            () => ExigirLicencaDoScreen(),
            acao => Dispatcher.UIThread.Post(acao));
        // O monitor virtual e os modos do monitor só existem no Windows.
        if (OperatingSystem.IsWindows())
        {
            // Without these assignments, ScreenUi has no virtual monitor or monitor modes to
            // offer.
            ScreenUi.MonitorVirtual = new MonitorVirtualDoWindows();
            ScreenUi.ModosDoMonitor = new ModosDoMonitorWin32();
        }

        // These lambdas query the trust store on each call, so they see pairs added or removed
        // later.
        ScreenUi.TemIPadPareado = () => _confianca.All.Any(p => EIos(p.Platform));

        ScreenUi.Cabos = () => CabosLembrados(_confianca.All);
        ScreenUi.EsquecerCabo = EsquecerCaboDoPar;
        ScreenUi.EhParIos = id => EhParIos(_confianca.All, id);

        // The engine may be null; then no cable events are wired and the server is built without
        // Screen hosting.
        _motorDoScreen = MotorDoScreen.Criar(
            ScreenUi,
            _ajustesDoScreen,
            LicencaDoScreen,
            par => _confianca.Find(Convert.FromHexString(par.FingerprintHex))?.DisplayName);
        if (_motorDoScreen is { } motor)
        {
            // Cable events update the trust store through AoEventoDoCabo.
            motor.Host.Event += AoEventoDoCabo;
        }
        // The entitlement lambda treats a missing licence service as entitled. _licenca is only
        // assigned further down, so the server sees "entitled" until then.
        _servidor = ServidorDoApp(_identidade, _confianca, Settings, _motorDoScreen?.Host,
            () => _licenca?.Direito.IsEntitled ?? true);
        // The engine gets the server only after the server exists, which is why it is linked in a
        // separate step.
        _motorDoScreen?.LigarServidor(_servidor);
        // Handlers are attached before _servidor.Start below, so events raised once the server
        // runs already find them.
        _servidor.Log += Diagnostico.Escrever;
        _servidor.Paired += AoParear;
        _servidor.OfferReceived += AoOferecer;
        _servidor.OfferAutoAccepted += AoAceitarSozinho;
        _servidor.PairRequested += AoPedirPareamento;
        _servidor.TransferProgress += AoProgredir;
        _servidor.TransferFinished += AoTerminar;
        _servidor.TransferFailed += AoFalhar;
        // Peer and rename changes are posted to the UI thread before touching bound collections.
        _servidor.PeersChanged += () => Dispatcher.UIThread.Post(AoMudarConectados);
        _servidor.PeerRenamed += (deviceId, nome) =>
            Dispatcher.UIThread.Post(() => AoRenomearPar(deviceId, nome));
        _servidor.OutgoingStarted += AoComecarEnvio;
        _servidor.OutgoingProgress += AoAndarEnvio;
        _servidor.OutgoingFinished += AoTerminarEnvio;
        // Needs _servidor and _confianca, so it comes after both.
        LigarNotificacoes();
        if (OperatingSystem.IsWindows())
        {
            // Only Windows gets a clipboard; elsewhere _clipboard stays null, and
            // EnviarAreaDeTransferencia reports that instead of reading.
            _clipboard = new ClipboardUniversal(
                new AreaDeTransferenciaDoWindows(),
                Settings,
                _servidor,
                Diagnostico.Escrever);
        }
        _ajustesDoArrasto = new ArrastoAjustes(ArrastoAjustes.DefaultPath);
        // The drag colours are delivered through the server; the first delivery is started right
        // away and not awaited.
        _ajustesDoArrasto.EntregarCores = mapa => _servidor!.DefinirCoresDoArrastoAsync(mapa);
        _ajustesDoArrasto.EntregarCoresAsync();
        // Pairs for drag are built from the ordered trust entries, the connected ids read at call
        // time, and per-device capabilities.
        _paresDoArrasto = new ParesDoArrasto(
            _ajustesDoArrasto,
            ParesNaOrdem,
            _confianca.FindByDeviceId,
            () => _servidor.ConnectedPeers.Select(p => p.Item1).ToHashSet(StringComparer.Ordinal),
            deviceId => _servidor.PeerCapabilities(deviceId),
            _identidade.DeviceId,
            acao => Dispatcher.UIThread.Post(acao),
            Diagnostico.Escrever);
        // The drag panel's organize request is forwarded as OrganizarRequested.
        ArrastoUi = new ArrastoPainel(_ajustesDoArrasto);
        ArrastoUi.OrganizarPedido += () => OrganizarRequested?.Invoke();
        // Receives drags. Messages go out through the server, and a missing licence is routed to
        // ArrastoSemLicenca.
        Arrasto = new RecepcaoDoArrasto(
            new ModeloDoArrasto(),
            _ajustesDoArrasto,
            AlvosDoArrasto,
            (deviceId, mensagem) => _servidor.SendDragAsync(deviceId, mensagem),
            LicencaDoArrasto,
            acao => Dispatcher.UIThread.Post(acao),
            ArrastoSemLicenca,
            Diagnostico.Escrever);
        // Incoming drags are first checked by DeixaChegar against the trust entry and
        // capabilities; rejected ones never reach Arrasto.
        _servidor.DragReceived += (de, mensagem) =>
        {
            // A regra de quem pode arrastar para cá mora em DeixaChegar.
            if (ArrastoPainel.DeixaChegar(_confianca.FindByDeviceId(de), _servidor.PeerCapabilities(de), mensagem, Diagnostico.Escrever))
            {
                Arrasto.AoArrastar(de, mensagem);
            }
        };
        // Arrangements sent by a peer are handled by ReceberEspelho.
        _servidor.ArrangeReceived += ReceberEspelho;
        // Each mirrored arrangement is sent to its own device; the sends are not awaited.
        _ajustesDoArrasto.Espelhar += espelhos =>
        {
            foreach ((string deviceId, var espelho) in espelhos)
            {
                _servidor.SendArrangeAsync(deviceId, espelho);
            }
        };
        // Outgoing drags across a screen edge. File sends carry the drag id, and errors are posted
        // to Status through Motivo.
        SaidaDoArrasto = new SaidaPelaBorda(
            Arrasto,
            AlvosDoArrasto,
            (deviceId, mensagem) => _servidor.SendDragAsync(deviceId, mensagem),
            (deviceId, caminhos, dragId) => _servidor.SendFilesAsync(deviceId, caminhos, dragId),
            LicencaDoArrasto,
            () => ExigirLicenca("arrastar"),
            erro => Dispatcher.UIThread.Post(() => Status = Motivo(erro)),
            Diagnostico.Escrever);
        // Any drag-settings change raises AlvosDoArrastoMudaram, which the constructor later ties
        // to AtualizarCortina.
        _ajustesDoArrasto.Mudou += () => AlvosDoArrastoMudaram?.Invoke();
        // The server starts only after every handler above is attached.
        _servidor.Start();
        // The clipboard starts after the server, which it was given to send through.
        _clipboard?.Iniciar();
        // Cleans the loose-clipboard folder in the background, using the current time as
        // reference.
        Task.Run(() => PastaDoAvulso.Limpar(null, DateTime.Now));

        // Uses the server's client capabilities, so it can only be built after the server.
        _pedidor = new PairRequester(_identidade, _confianca, Settings,
            _servidor.ClientCapabilities);
        _ligacoes = new PeerLink(_identidade, _confianca, _servidor);
        _ligacoes.Log += Diagnostico.Escrever;
        _ligacoes.Changed += AoLigar;
        // Discovery is bound to the chosen local address, which may be null.
        _descoberta = new MdnsDiscovery(_endereco);
        _descoberta.DeviceFound += AoAchar;
        _descoberta.StartBrowsing();
        // Announced after Start, so _servidor.Port is already set.
        Anunciar();
        // Each settings change re-announces on the UI thread, picking up a new display name.
        Settings.Changed += () => Dispatcher.UIThread.Post(Anunciar);

        // Needs ArrastoUi, which is assigned above.
        RecarregarPareados();

        // Ticks once a second to refresh PairingExpiry; only StartPairing starts it.
        _relogio = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _relogio.Tick += (_, _) => AtualizarPrazo();

        // A licença: lida agora e reconferida em segundo plano quando for a hora.
        Troca = new TrocaDeAparelho(AtivarAsync, AbrirNoNavegador);
        _licenca = LicenseService.Padrao();
        // The licence is applied once synchronously, so the UI starts with a known state.
        AtualizarLicenca();
        // A background recheck runs; only a true result posts a refresh to the UI thread.
        _ = Task.Run(async () =>
        {
            if (await _licenca.ReconferirSeDevidoAsync())
            {
                Dispatcher.UIThread.Post(AtualizarLicenca);
            }
        });

        // Subscribed late, so changes to drag targets during construction do not refresh the
        // curtain early; the explicit call at the end does that once.
        AlvosDoArrastoMudaram += AtualizarCortina;
        ScreenUi.PropertyChanged += AoMudarScreen;
        // Every change to Recent rebuilds the curtain's recent list if its content differs.
        Recent.CollectionChanged += (_, _) => RefazerRecentesDaCortina();
        AtualizarCortina();
    }

    /// <summary>
    /// The transfer server, composed for production: it hosts the Screen and
    /// announces the drag, rename and notification capabilities.
    /// </summary>
    /// <param name="licenciado">The entitlement check the server asks before use.</param>
    internal static ControlServer ServidorDoApp(
        DeviceIdentity identidade, TrustStore confianca, Core.Settings.AppSettings ajustes,
        IScreenHosting? screen, Func<bool> licenciado) =>
        new(identidade, confianca, ajustes, screen)
        {
            IsEntitled = licenciado,
            HandlesDragEdges = true,
            HandlesDragComputer = true,
            HandlesDragColor = true,
            HandlesSessionRename = true,
            HandlesNotificationMirror = true,
        };

    /// <summary>A troca de aparelho quando a ativação esbarra no limite de lugares.</summary>
    public TrocaDeAparelho Troca { get; }

    public bool HasLicenseNotice => LicenseNotice.Length > 0;

    public bool HasLicenseSerial => LicenseSerial.Length > 0;

    public bool HasActivationError => ActivationError.Length > 0;

    /// <summary>
    /// Any other state, such as a running trial, gets the "Ative o Obvevo" title.
    /// </summary>
    public string LicenseTitle => _licenca.Direito switch
    {
        Obvevo.Core.Licensing.Entitlement.TrialExpired => LicencaTextos.T("A avaliação terminou"),
        Obvevo.Core.Licensing.Entitlement.Revoked => CortinaTextos.T("A licença não está mais ativa"),
        Obvevo.Core.Licensing.Entitlement.Licensed => AppTextos.T("Licença ativa"),
        Obvevo.Core.Licensing.Entitlement.Unavailable => AppTextos.T("A licença não pôde ser lida"),
        _ => AppTextos.T("Ative o Obvevo"),
    };

    /// <summary>
    /// Positive when entitled, warning otherwise; AtualizarLicenca re-raises it.
    /// </summary>
    public Avalonia.Media.IBrush LicenseBrush =>
        IsEntitled ? Nocturne.Semantic.PositiveBrush : Nocturne.Semantic.WarningBrush;

    /// <summary>
    /// Recount the license and refresh the screen.
    /// </summary>
    public void RefreshLicense() => AtualizarLicenca();

    /// <summary>
    /// Copies the current entitlement into the bound properties, builds the notice and tells
    /// ScreenUi. It is called before each licensed action, so those actions never act on a stale
    /// flag.
    /// </summary>
    private void AtualizarLicenca()
    {
        Obvevo.Core.Licensing.Entitlement estado = _licenca.Direito;
        IsEntitled = estado.IsEntitled;
        LicenseSummary = LicencaTextos.Resumo(estado);
        LicenseSerial = _licenca.Serial ?? string.Empty;

        // A avaliação perto do fim avisa sem urgência; a avaliação acabada e a
        // licença revogada avisam com urgência.
        (string Aviso, bool Urgente) aviso = estado switch
        {
            Obvevo.Core.Licensing.Entitlement.Trial t when t.EndsAt - DateTimeOffset.Now <= TimeSpan.FromHours(24) =>
                (CortinaTextos.F("A avaliação termina em %sh", Math.Max(1, (int)(t.EndsAt - DateTimeOffset.Now).TotalHours)), false),
            Obvevo.Core.Licensing.Entitlement.TrialExpired =>
                (CortinaTextos.T("A avaliação terminou — ative para continuar"), true),
            Obvevo.Core.Licensing.Entitlement.Revoked r =>
                (Cortina.AvisoDeLicenca(r.Summary), true),
            _ => (string.Empty, false),
        };
        // Hours are truncated and floored at 1: 5.5 h left shows "5h", 20 minutes shows "1h". A
        // trial with more than 24 h left, and any licensed or unavailable state, gives an empty,
        // non-urgent notice.
        LicenseNotice = aviso.Aviso;
        LicenseUrgent = aviso.Urgente;

        // Title and brush are computed from _licenca, so they are re-raised here.
        OnPropertyChanged(nameof(LicenseTitle));
        OnPropertyChanged(nameof(LicenseBrush));

        // O Screen segue a licença.
        ScreenUi.LicencaMudou(IsEntitled);
    }

    /// <summary>
    /// Reconfere a licença na hora do pedido; sem ela, registra o bloqueio e
    /// abre a tela da licença.
    /// </summary>
    private bool ExigirLicenca(string acao)
    {
        // Rereads the licence first, so an activation or expiry since the last refresh counts.
        AtualizarLicenca();
        if (IsEntitled)
        {
            return true;
        }

        Diagnostico.Escrever($"{acao} bloqueado: sem licença");
        // The status and the page switch tell the user why nothing happened.
        Status = "sem licença — ative para continuar";
        Screen = CurtainScreen.License;
        return false;
    }

    [RelayCommand]
    private void ShowLicense()
    {
        // Opening the page shows a fresh state: the previous activation error and seat-swap offer
        // are cleared.
        AtualizarLicenca();
        ActivationError = string.Empty;
        Troca.Limpar();
        Screen = CurtainScreen.License;
    }

    [RelayCommand]
    private void CancelLicense()
    {
        Screen = CurtainScreen.Devices;
    }

    [RelayCommand]
    private void Buy()
    {
        // Opens the store page through AbrirNoNavegador, which shows a fallback message if no
        // browser starts.
        AbrirNoNavegador("https://loja.example/#comprar");
    }

    /// <summary>
    /// Any exception from starting the browser is logged, and the address is shown for the user to
    /// open by hand.
    /// </summary>
    private void AbrirNoNavegador(string endereco)
    {
        try
        {
            Process.Start(new ProcessStartInfo(endereco) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Diagnostico.Escrever("não abriu o site: " + ex.Message);
            ActivationError = AppTextos.F("Abra %s no navegador.", endereco);
        }
    }

    /// <summary>
    /// The typed code is trimmed and activated without a seat replacement. TrocaDeAparelho calls
    /// AtivarAsync directly when it has one.
    /// </summary>
    [RelayCommand]
    private Task ActivateAsync() => AtivarAsync(SerialInput.Trim(), null);

    private async Task AtivarAsync(string digitado, SeatReplacement? troca)
    {
        // Blocks a second submission while one activation is in flight.
        if (IsActivating)
        {
            return;
        }

        // Empty input, including input that was only spaces before trimming, asks for the code
        // without calling the service.
        if (digitado.Length == 0)
        {
            ActivationError = AppTextos.T("Digite o código que chegou por e-mail.");
            return;
        }

        // Clears the old error before trying, so a stale message does not sit beside the spinner.
        IsActivating = true;
        ActivationError = string.Empty;
        try
        {
            await _licenca.AtivarAsync(digitado, Settings.DisplayName, troca);

            // Runs only on success: the input and seat offer are cleared and the curtain returns
            // to Devices.
            SerialInput = string.Empty;
            Troca.Limpar();
            Status = troca is null ? "licença ativada" : "licença ativada no lugar de outro aparelho";
            Screen = CurtainScreen.Devices;
        }
        catch (LicenseException ex)
        {
            // A troca de aparelho mostra a sua faixa; os outros erros viram a frase da licença.
            if (!Troca.Mostrar(ex, digitado))
            {
                // Only errors the seat-swap helper does not claim become the licence message.
                ActivationError = LicencaTextos.Erro(ex);
            }
        }
        catch (Exception ex)
        {
            // Unexpected errors drop any seat-swap offer and show the raw message.
            Troca.Limpar();
            ActivationError = LicencaTextos.F("Não foi possível ativar: %s", ex.Message);
        }
        finally
        {
            // Runs on every path, so the flag is released and the licence state reread even after
            // an error.
            IsActivating = false;
            AtualizarLicenca();
        }
    }

    [RelayCommand]
    private async Task DeactivateAsync()
    {
        try
        {
            // On success the status notes the deactivation; the finally block reapplies the
            // licence state.
            await _licenca.DesativarAsync();
            Status = "licença desativada neste PC";
        }
        catch (LicenseException ex)
        {
            ActivationError = LicencaTextos.Erro(ex);
        }
        finally
        {
            AtualizarLicenca();
        }
    }

    /// <summary>
    /// Rebuilds Trusted from the store, newest pairing first, then refreshes the drag panel and
    /// edge targets, which follow the pairs.
    /// </summary>
    private void RecarregarPareados()
    {
        Trusted.Clear();
        foreach (var peer in _confianca.All.OrderByDescending(p => p.PairedAt))
        {
            Trusted.Add(new TrustedItem(peer));
        }

        OnPropertyChanged(nameof(HasTrusted));
        // O painel do arrasto e os alvos das bordas acompanham os pares.
        ArrastoUi.Atualizar(_confianca.All);
        AlvosDoArrastoMudaram?.Invoke();
    }

    [RelayCommand]
    private void Forget(TrustedItem? item)
    {
        if (item is null)
        {
            return;
        }

        // Removes the pair from the store, the Screen engine, the link and the notifications.
        EsquecerPar(item.Peer, _confianca, _motorDoScreen, _ligacoes.Forget, Notificacoes);

        // O aparelho sai também do arrasto e deixa de aparecer como pareado.
        _ajustesDoArrasto.Esquecer(item.Peer.DeviceId);
        RecarregarPareados();
        // Discovered devices with this fingerprint lose both their paired and linked marks.
        foreach (DeviceItem d in Devices.Where(d => d.FingerprintHex == item.Peer.FingerprintHex))
        {
            d.IsPaired = false;
            d.IsLinked = false;
        }

        Status = $"{item.DisplayName} removido";
    }

    /// <summary>
    /// Esquecer um aparelho: sai do cofre e do Screen, a ligação cai e as
    /// notificações dele saem da tela.
    /// </summary>
    internal static void EsquecerPar(
        TrustedPeer par, TrustStore confianca, MotorDoScreen? motor,
        Action<string> esquecerLigacao, NotificacoesNaTela? notificacoes)
    {
        // The trust entry is removed first; the Screen engine, the link and the notifications then
        // drop the same device.
        confianca.Remove(par.FingerprintHex);
        motor?.Esquecer(par.DeviceId);
        esquecerLigacao(par.FingerprintHex);
        notificacoes?.EsquecerAparelho(par.DeviceId);
    }

    /// <summary>
    /// Without a local address nothing is announced.
    /// </summary>
    private void Anunciar()
    {
        if (_endereco is null)
        {
            return;
        }

        // The display name is truncated for the discovery record, and the current server port is
        // advertised.
        _descoberta!.Advertise(
            new DiscoveryRecord(
                ProtocolVersion: 1,
                DeviceId: _identidade.DeviceId,
                Fingerprint: _identidade.Fingerprint,
                DisplayName: DiscoveryTxt.TruncateDisplayName(Settings.DisplayName),
                Platform: DevicePlatform.Windows,
                Role: ServiceRole.Host),
            _servidor.Port,
            _endereco);
    }

    /// <summary>A cortina passou a uma tela que pede resposta.</summary>
    public event Action? DecisionNeeded;

    /// <summary>A cortina voltou aos aparelhos: a decisão terminou.</summary>
    public event Action? DecisionEnded;

    // ── Pairing code ─────────────────────────────────────────────────────────
    [RelayCommand]
    private void StartPairing()
    {
        // Each call creates a new invitation, replacing any earlier one; the host is null when no
        // local address was found.
        _convite = PairingUri.Create(
            _identidade.DeviceId,
            _identidade.Fingerprint,
            Settings.DisplayName,
            _endereco?.ToString(),
            _servidor.Port);
        // The server gets the same invitation, so it is the one a scanning device can use.
        _servidor.Invitation = _convite;

        QrImage = QrRenderer.Render(PairingUri.BuildUri(_convite));
        Screen = CurtainScreen.Pairing;
        // Called once now, so the expiry text appears before the first tick.
        AtualizarPrazo();
        _relogio.Start();
    }

    [RelayCommand]
    private void CancelPairing()
    {
        // Stops the clock, returns to Devices and withdraws the invitation from both this object
        // and the server.
        _relogio.Stop();
        Screen = CurtainScreen.Devices;
        QrImage = null;
        _convite = null;
        _servidor.Invitation = null;
    }

    /// <summary>
    /// Posted to the UI thread. It ends the QR page, marks devices with the new fingerprint as
    /// paired, asks the links to reconsider and reloads the pair list.
    /// </summary>
    private void AoParear(PairedEvent evento)
    {
        Dispatcher.UIThread.Post(() =>
        {
            _relogio.Stop();
            Screen = CurtainScreen.Devices;
            QrImage = null;
            _convite = null;

            foreach (DeviceItem d in Devices)
            {
                if (d.FingerprintHex == evento.Peer.FingerprintHex)
                {
                    d.IsPaired = true;
                }
            }

            _pedido = null;
            _ligacoes.Reconsider();
            RecarregarPareados();
            Status = evento.Peer.DisplayName + " pareado";
        });
    }

    /// <summary>
    /// Shows minutes and seconds of the time left, e.g. 4 min 7 s gives "4:07". At zero it stops
    /// the clock, hides the QR and withdraws the server's invitation; _convite itself stays.
    /// </summary>
    private void AtualizarPrazo()
    {
        if (_convite is null)
        {
            return;
        }

        TimeSpan restante = _convite.Remaining();
        if (restante == TimeSpan.Zero)
        {
            _relogio.Stop();
            PairingExpiry = AppTextos.T("o código expirou");
            QrImage = null;
            _servidor.Invitation = null;
            return;
        }

        PairingExpiry = AppTextos.F("expira em %s", $"{restante.Minutes}:{restante.Seconds:D2}");
    }

    [RelayCommand]
    private async Task RequestPairingAsync(DeviceItem? aparelho)
    {
        // Needs a device that can pair and has a known host; otherwise nothing happens.
        if (aparelho is null || !aparelho.CanPair || aparelho.Host.Length == 0)
        {
            return;
        }

        PairPeerName = aparelho.DisplayName;
        PairCode = string.Empty;
        PairStatus = AppTextos.T("conectando…");
        // Counted before switching page, so EsperaAlguem reports a wait while the request is open.
        _pedidosDePareamento++;
        Screen = CurtainScreen.PairingOut;

        PairAttempt tentativa;
        try
        {
            // The code callback may arrive from another thread, so its update is posted to the UI
            // thread.
            tentativa = await _pedidor.RequestAsync(
                aparelho.Host,
                aparelho.Port,
                aparelho.Fingerprint,
                codigo => Dispatcher.UIThread.Post(() =>
                {
                    PairCode = PairingCode.Format(codigo);
                    PairStatus = AppTextos.F("confirme em %s", aparelho.DisplayName);
                }));
        }
        finally
        {
            // Enquanto o pedido espera o outro lado, há alguém esperando (EsperaAlguem).
            _pedidosDePareamento--;
        }

        // Only Accepted leaves the PairingOut page; the other outcomes stay on it with a message
        // until dismissed.
        switch (tentativa.Outcome)
        {
            case PairOutcome.Accepted:
                aparelho.IsPaired = true;
                _ligacoes.Reconsider();
                RecarregarPareados();
                Status = aparelho.DisplayName + " pareado";
                Screen = CurtainScreen.Devices;
                break;
            case PairOutcome.Declined:
                PairStatus = AppTextos.F("%s recusou", aparelho.DisplayName);
                break;
            case PairOutcome.Unsupported:
                PairStatus = AppTextos.T("esse computador ainda não aceita pareamento sem QR");
                break;
            // Any other outcome logs the detail and shows the reason from MotivoDoPareamento.
            default:
                Diagnostico.Escrever($"pareamento com {aparelho.DisplayName}: " +
                      $"não conectou: {tentativa.Detail}");
                PairStatus = AppTextos.F("não deu para conectar: %s", MotivoDoPareamento(tentativa));
                break;
        }
    }

    /// <summary>
    /// A frase do motivo de uma tentativa de pareamento que não conectou.
    /// </summary>
    internal static string MotivoDoPareamento(PairAttempt tentativa) =>
        tentativa.Pinning == PinningFailure.FingerprintMismatch
            ? AppTextos.T("o certificado não confere com o anunciado")
            : AppTextos.OuGenerico(tentativa.Detail ?? "o diagnóstico tem os detalhes", "o diagnóstico tem os detalhes");

    /// <summary>
    /// Posted to the UI thread: it stores the request and opens the PairingIn page with the code to
    /// compare.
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
            Status = pedido.DisplayName + " quer parear";
        });
    }

    [RelayCommand]
    private void AcceptPairing()
    {
        // Null-conditional, so a click after the request was already answered is harmless.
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

    /// <summary>Uma decisão pendente: cancela pelo caminho de cada tela.</summary>
    public void CancelarDecisao()
    {
        // Devices and License have no pending decision, so the switch does nothing on those pages.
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
        // Only resets the page and texts; an outgoing request still in flight is not cancelled
        // here.
        Screen = CurtainScreen.Devices;
        PairCode = string.Empty;
        PairStatus = string.Empty;
    }

    /// <summary>
    /// The drag checks run on the calling thread before anything is posted. An accepted drag offer
    /// never opens the Offer page.
    /// </summary>
    private void AoOferecer(PendingOffer pendente)
    {
        // A oferta de um arrasto pode ser aceita sem pergunta; as outras perguntam.
        if (pendente.Offer.Purpose == "drag")
        {
            // Offers that the drag rule recognises are accepted without asking.
            if (Arrasto.AceitarSemPergunta(pendente.Offer))
            {
                AceitarSemTela(pendente);
                return;
            }

            // Com o aceite automático ligado e licença, a oferta do arrasto é aceita também.
            if (Settings.AutoAccept && LicencaDoArrasto())
            {
                Diagnostico.Escrever("  oferta do arrasto fora da regra, aceita pelo aceite automático");
                AceitarSemTela(pendente);
                return;
            }
        }

        // Every other offer opens the Offer page on the UI thread with its file list.
        Dispatcher.UIThread.Post(() =>
        {
            CurrentOffer = new OfferItem(pendente);
            OfferFiles.Clear();
            foreach (OfferedFile file in pendente.Offer.Files)
            {
                OfferFiles.Add(new OfferedFileItem(file));
            }

            OnPropertyChanged(nameof(OfferFrom));
            Screen = CurtainScreen.Offer;
            Status = pendente.Offer.PeerName + " quer enviar arquivos";
        });
    }

    /// <summary>
    /// Aceita a oferta sem abrir a tela: a transferência aparece como ativa e
    /// a resposta de aceite vai ao remetente.
    /// </summary>
    private void AceitarSemTela(PendingOffer pendente)
    {
        // The Active entry is posted before Accept, so it is queued ahead of any progress event
        // the accepted transfer later posts.
        AoAceitarSozinho(pendente.Offer);
        pendente.Accept();
    }

    /// <summary>Uma oferta aceita sem pergunta entra na lista das ativas.</summary>
    private void AoAceitarSozinho(TransferOffer oferta)
    {
        // Posted to the UI thread, since the server may raise this from its own thread.
        Dispatcher.UIThread.Post(() =>
        {
            Active.Add(new TransferItem(
                oferta.TransferId,
                OfferItem.Resumo(oferta),
                oferta.TotalBytes)
            {
                Arquivos = oferta.Files.Count,
            });
            OnPropertyChanged(nameof(HasActive));
            OnPropertyChanged(nameof(HasTransfers));
            NotificarCabecalho();
            Status = "recebendo de " + oferta.PeerName + "…";
        });
    }

    /// <summary>Uma transferência recebida terminou.</summary>
    public event Action<TransferFinishedEvent>? Finished;

    /// <summary>
    /// Ignores the click when no offer is shown.
    /// </summary>
    [RelayCommand]
    private void AcceptOffer()
    {
        if (CurrentOffer is not { } oferta)
        {
            return;
        }

        // Sem licença, a oferta é recusada e a tela da licença abre.
        if (!IsEntitled)
        {
            oferta.Pending.Decline();
            CurrentOffer = null;
            ExigirLicenca("recebimento");
            return;
        }

        // The item is added before Accept, so progress events already find it in Active.
        Active.Add(new TransferItem(
            oferta.Pending.Offer.TransferId,
            oferta.Summary,
            oferta.Pending.Offer.TotalBytes)
        {
            Arquivos = oferta.Pending.Offer.Files.Count,
        });
        OnPropertyChanged(nameof(HasActive));
        OnPropertyChanged(nameof(HasTransfers));
        NotificarCabecalho();

        oferta.Pending.Accept();
        CurrentOffer = null;
        Screen = CurtainScreen.Devices;
        Status = "recebendo de " + oferta.PeerName + "…";
    }

    [RelayCommand]
    private void DeclineOffer()
    {
        // Declines any shown offer and always returns to Devices.
        CurrentOffer?.Pending.Decline();
        CurrentOffer = null;
        Screen = CurtainScreen.Devices;
        Status = "oferta recusada";
    }

    /// <summary>
    /// The timestamp is taken when the event arrives, before posting, so the UI queue delay does
    /// not skew speed.
    /// </summary>
    private void AoProgredir(TransferProgressEvent evento)
    {
        long agora = Environment.TickCount64;
        Dispatcher.UIThread.Post(() =>
        {
            TransferItem? active = Active.FirstOrDefault(t => t.TransferId == evento.TransferId);
            if (active is null)
            {
                // Progress for a transfer not in Active is dropped.
                return;
            }

            RegistrarAvanco(active, evento.BytesReceived, agora);
        });
    }

    /// <summary>
    /// The drag module is told synchronously, before posting. Its answer decides whether Explorer
    /// opens the files.
    /// </summary>
    private void AoTerminar(TransferFinishedEvent evento)
    {
        // O arrasto fica sabendo primeiro; o que for dele não abre o Explorador.
        bool doArrasto = Arrasto.AoTerminar(evento);
        Dispatcher.UIThread.Post(() =>
        {
            TransferItem? ativo = Active.FirstOrDefault(a => a.TransferId == evento.TransferId);
            if (ativo is not null)
            {
                Active.Remove(ativo);
            }

            // One recent entry per received file. A checksum mismatch is marked failed and gets no
            // path, so it cannot be opened.
            foreach (FileReceipt receipt in evento.Receipts)
            {
                bool falhou = receipt.Outcome == FileOutcome.ChecksumMismatch;
                TransferItem item = new(evento.TransferId, receipt.SavedAs, receipt.Bytes)
                {
                    BytesTransferred = receipt.Bytes,
                    IsDone = true,
                    Failed = falhou,
                    Path = falhou ? null : receipt.Path,
                    Detail = falhou
                        ? AppTextos.T("o arquivo chegou diferente do que saiu")
                        : AppTextos.F("%s · de %s", TransferItem.Tamanho(receipt.Bytes), evento.PeerName),
                };
                // Inserted at the top, so Recent is newest first.
                Recent.Insert(0, item);
            }

            // Trims to TetoDeRecentes from the bottom: 4 recent plus 3 new files gives 7, and the
            // 2 oldest are dropped.
            while (Recent.Count > TetoDeRecentes)
            {
                Recent.RemoveAt(Recent.Count - 1);
            }

            OnPropertyChanged(nameof(HasActive));
            OnPropertyChanged(nameof(HasRecent));
            OnPropertyChanged(nameof(HasTransfers));
            NotificarCabecalho();

            // Reveals the first intact file unless the transfer belongs to a drag.
            if (Settings.RevealOnReceive && !doArrasto)
            {
                FileReceipt? primeiro = evento.Receipts
                    .FirstOrDefault(r => r.Outcome != FileOutcome.ChecksumMismatch);
                if (primeiro is not null)
                {
                    Revelar(primeiro.Path);
                }
            }

            // Three receipts with one mismatch show "2 de 3 arquivos de …"; when all pass, the
            // short form is used.
            int concluidos = evento.Receipts.Count(r => r.Outcome != FileOutcome.ChecksumMismatch);
            Status = concluidos == evento.Receipts.Count
                ? $"{concluidos} arquivo(s) de {evento.PeerName} — recebido"
                : $"{concluidos} de {evento.Receipts.Count} arquivos de {evento.PeerName}";

            Finished?.Invoke(evento);
        });
    }

    /// <summary>
    /// The drag module is told first; a failure for an id not in Active changes nothing on screen.
    /// </summary>
    private void AoFalhar(string transferId, string motivo)
    {
        Arrasto.AoFalhar(transferId);
        Dispatcher.UIThread.Post(() =>
        {
            TransferItem? ativo = Active.FirstOrDefault(a => a.TransferId == transferId);
            if (ativo is null)
            {
                return;
            }

            Active.Remove(ativo);
            ativo.IsDone = true;
            ativo.Failed = true;
            // Unknown codes become the generic on-screen sentence, while Status keeps the raw code
            // through Motivo.
            ativo.Detail = MotivoNaTela(motivo);
            Recent.Insert(0, ativo);
            while (Recent.Count > TetoDeRecentes)
            {
                Recent.RemoveAt(Recent.Count - 1);
            }

            OnPropertyChanged(nameof(HasActive));
            OnPropertyChanged(nameof(HasRecent));
            OnPropertyChanged(nameof(HasTransfers));
            NotificarCabecalho();
            Status = Motivo(motivo);
        });
    }

    /// <summary>
    /// O código da falha em português.
    /// </summary>
    private static string Motivo(string codigo) => codigo switch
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
        "not_connected" => "o aparelho não está conectado",
        _ => codigo,
    };

    // A frase da tela; um código desconhecido vira a frase genérica.
    private static string MotivoNaTela(string codigo) => AppTextos.OuGenerico(
        Motivo(codigo), "a transferência falhou; o diagnóstico tem os detalhes");

    /// <summary>
    /// Failures to open are only logged; nothing is shown to the user.
    /// </summary>
    [RelayCommand]
    private static void Open(TransferItem? item)
    {
        if (item?.Path is not { } caminho)
        {
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo(caminho) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            Diagnostico.Escrever("transferências: o Windows não abriu o arquivo: " + ex.Message);
        }
    }

    [RelayCommand]
    private static void Reveal(TransferItem? item)
    {
        if (item?.Path is { } caminho)
        {
            Revelar(caminho);
        }
    }

    /// <summary>
    /// Opens Explorer with the file selected; errors are written to standard error, not the
    /// diagnostics log.
    /// </summary>
    private static void Revelar(string caminho)
    {
        // explorer.exe espera "/select,<caminho>" como UM argumento, com o caminho entre aspas.
        try
        {
            Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + caminho + "\"")
            {
                UseShellExecute = true,
            });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            Console.Error.WriteLine("[explorer] " + ex.Message);
        }
    }

    /// <summary>
    /// Offers files to the connected device; with more than one, the curtain
    /// asks which. The send runs in the background.
    /// </summary>
    public void SendFiles(IReadOnlyList<string> caminhos)
    {
        // An empty list does nothing, not even the licence check.
        if (caminhos.Count == 0)
        {
            return;
        }

        if (!ExigirLicenca("envio"))
        {
            return;
        }

        // No peers sets a status. One peer sends at once. Several peers open the SendTo page with
        // the paths held in _aEnviar.
        IReadOnlyList<(string DeviceId, string DisplayName)> conectados = _servidor.ConnectedPeers;
        if (conectados.Count == 0)
        {
            Status = "nenhum aparelho conectado";
            return;
        }

        if (conectados.Count == 1)
        {
            Despachar(conectados[0].DeviceId, caminhos);
            return;
        }

        _aEnviar = caminhos;
        SendTargets.Clear();
        foreach ((string id, string nome) in conectados)
        {
            SendTargets.Add(new SendTargetItem(id, nome));
        }

        Screen = CurtainScreen.SendTo;
    }

    /// <summary>
    /// With no picker set, an empty list reaches SendFiles, which returns at once.
    /// </summary>
    [RelayCommand]
    private async Task ChooseFilesAsync()
    {
        if (!CanSend)
        {
            Status = "nenhum aparelho conectado";
            return;
        }

        IReadOnlyList<string> chosen = await (FilePicker?.Invoke() ?? Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>()));
        SendFiles(chosen);
    }

    [RelayCommand]
    private void ChooseTarget(SendTargetItem? alvo)
    {
        if (alvo is null)
        {
            return;
        }

        // The held paths are taken and cleared before dispatching, so a second pick cannot resend
        // them.
        IReadOnlyList<string> caminhos = _aEnviar;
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
    /// Fire-and-forget. A non-null error code from the server is posted back to Status through
    /// Motivo.
    /// </summary>
    private void Despachar(string deviceId, IReadOnlyList<string> caminhos)
    {
        _ = Task.Run(async () =>
        {
            string? erro = await _servidor.SendFilesAsync(deviceId, caminhos);
            if (erro is not null)
            {
                Dispatcher.UIThread.Post(() => Status = Motivo(erro));
            }
        });
    }

    // ── Clipboard universal ──────────────────────────────────────────────────

    /// <summary>
    /// Quem pode receber a área de transferência: os aparelhos conectados.
    /// </summary>
    public IReadOnlyList<SendTargetItem> ClipboardTargets
    {
        // Builds a new list of connected peers on each read.
        get
        {
            var targets = new List<SendTargetItem>();
            targets.AddRange(_servidor.ConnectedPeers.Select(p => new SendTargetItem(p.Item1, p.Item2)));
            return targets;
        }
    }

    public event Action? ClipboardTargetsChanged;

    /// <summary>
    /// A frase do resultado de um envio da área de transferência, para a tela.
    /// </summary>
    public event Action<string>? ClipboardNotice;

    /// <summary>
    /// Envia o que está na área de transferência agora para o aparelho indicado.
    /// </summary>
    public void SendClipboard(string deviceId) => EnviarAreaDeTransferencia([deviceId]);

    /// <summary>
    /// Lê a área de transferência deste PC e a envia a cada aparelho da
    /// lista; o resultado de todos vira um só aviso.
    /// </summary>
    public void EnviarAreaDeTransferencia(IReadOnlyList<string> destinos)
    {
        // An empty list of destinations does nothing.
        if (destinos.Count == 0)
        {
            return;
        }

        // A device that disconnected in the meantime matches no peer; FirstOrDefault then gives a
        // default tuple whose name is null, so the generic "aparelho" is used.
        var alvos = destinos.Select(id => (
            DeviceId: id,
            Nome: _servidor.ConnectedPeers.FirstOrDefault(p => p.Item1 == id).Item2 ?? AppTextos.T("aparelho"),
            Plataforma: DiscoveryTxt.PlatformFromWire(_confianca.FindByDeviceId(id)?.Platform))).ToList();

        ClipboardUniversal? clipboard = _clipboard;
        // Outside Windows there is no clipboard to read; a Portuguese and a translated sentence
        // are reported instead.
        if (clipboard is null)
        {
            AvisarDoClipboard(new FraseDoAviso(
                "A área de transferência só é lida no Windows",
                AppTextos.T("A área de transferência só é lida no Windows")));
            return;
        }

        // Reading and sending run in the background; the clipboard is read once for all
        // destinations.
        _ = Task.Run(async () =>
        {
            var frases = new List<FraseDoAviso>();
            LeituraDaArea? lida = null;
            try
            {
                lida = clipboard.LerParaEnvio();
            }
            catch (Exception ex)
            {
                Diagnostico.Escrever("envio avulso: a leitura falhou: " + ex.GetType().Name + ": " + ex.Message);
                // A failed read gives one "did not go" sentence per destination, and nothing is
                // sent.
                frases.AddRange(alvos.Select(a => FraseDoAviso.NaoSaiu(a.Nome, ex.Message)));
            }

            if (lida is { } leitura)
            {
                // Destinations are sent to one after another, each adding at most one sentence.
                foreach ((string deviceId, string nome, DevicePlatform plataforma) in alvos)
                {
                    FraseDoAviso? frase = await EnviarAvulsoAsync(clipboard, leitura, deviceId, nome, plataforma);
                    if (frase is not null)
                    {
                        frases.Add(frase);
                    }
                }
            }

            // With nothing to say, no notice is raised.
            if (frases.Count > 0)
            {
                AvisarDoClipboard(FraseDoAviso.Juntar(frases));
            }
        });
    }

    /// <summary>
    /// O envio avulso para um aparelho: o plano decide o que sai, e o motivo
    /// de não sair vira frase — <c>null</c> quando não há o que dizer.
    /// </summary>
    private async Task<FraseDoAviso?> EnviarAvulsoAsync(
        ClipboardUniversal clipboard, LeituraDaArea leitura, string deviceId, string nome, DevicePlatform plataforma)
    {
        // The plan depends on what the clipboard holds and on the device's capabilities; any
        // exception becomes a "did not go" sentence.
        try
        {
            PlanoDoAvulso plano = EnvioAvulso.Planejar(
                leitura, _servidor.PeerCapabilities(deviceId));
            Diagnostico.Escrever($"envio avulso para {nome}: {plano.GetType().Name}");

            switch (plano)
            {
                // A refusal is phrased twice: in Portuguese for Status and through the translator
                // for the screen.
                case PlanoDoAvulso.Recusa recusa:
                    return new FraseDoAviso(
                        EnvioAvulso.Frase(recusa, nome, plataforma),
                        EnvioAvulso.Frase(recusa, nome, plataforma, AppTextos.Tradutor));
                case PlanoDoAvulso.Texto texto:
                    return FraseDoAviso.Do(
                        await clipboard.EnviarTextoAvulsoAsync(deviceId, texto.Conteudo, texto.Sensivel),
                        nome, plataforma, false);
                // The licence check changes bound properties and may switch page, so it runs on
                // the UI thread.
                case PlanoDoAvulso.Arquivos arquivos:
                    // Arquivos copiados saem como uma transferência, com licença.
                    return await Dispatcher.UIThread.InvokeAsync<FraseDoAviso?>(() =>
                    {
                        if (!ExigirLicenca("envio"))
                        {
                            return FraseDoAviso.SemLicenca;
                        }

                        Despachar(deviceId, arquivos.Caminhos);
                        return null;
                    });
                // Images need a licence too; the check runs on the UI thread for the same reason.
                case PlanoDoAvulso.Imagem imagem:
                    if (!await Dispatcher.UIThread.InvokeAsync(() => ExigirLicenca("envio")))
                    {
                        return FraseDoAviso.SemLicenca;
                    }

                    // A imagem é gravada na pasta do avulso e enviada de lá.
                    string caminhoDaImagem = PastaDoAvulso.Gravar(imagem.Png, DateTime.Now);
                    // The image is sent from the file just written, and the result is turned into
                    // a sentence.
                    return FraseDoAviso.Do(
                        await _servidor.SendClipboardImageAsync(deviceId, caminhoDaImagem),
                        nome, plataforma, true);
                default:
                    return null;
            }
        }
        catch (Exception err)
        {
            // Errors for one device are logged and phrased without stopping the others.
            Diagnostico.Escrever($"envio avulso para {nome} falhou: {err.GetType().Name}: {err.Message}");
            return FraseDoAviso.NaoSaiu(nome, err.Message);
        }
    }

    /// <summary>
    /// O aviso do envio: a frase em português no estado, a traduzida na tela.
    /// </summary>
    private void AvisarDoClipboard(FraseDoAviso frase)
    {
        // Status gets the Portuguese sentence; ClipboardNotice listeners get the on-screen one.
        Dispatcher.UIThread.Post(() =>
        {
            Status = frase.Pt;
            ClipboardNotice?.Invoke(frase.NaTela);
        });
    }

    /// <summary>
    /// Outgoing transfers join Active as outgoing items, so progress and completion find them by
    /// id.
    /// </summary>
    private void AoComecarEnvio(string id, string para, string titulo, long total, int arquivos)
    {
        Dispatcher.UIThread.Post(() =>
        {
            Active.Add(new TransferItem(id, titulo, total)
            {
                IsOutgoing = true,
                Arquivos = arquivos,
            });
            Status = "enviando para " + para;
            OnPropertyChanged(nameof(HasActive));
            OnPropertyChanged(nameof(HasTransfers));
            NotificarCabecalho();
        });
    }

    /// <summary>
    /// As with received files, the time is taken on arrival, before posting.
    /// </summary>
    private void AoAndarEnvio(string id, long enviados)
    {
        long agora = Environment.TickCount64;
        Dispatcher.UIThread.Post(() =>
        {
            TransferItem? item = Active.FirstOrDefault(t => t.TransferId == id);
            if (item is not null)
            {
                RegistrarAvanco(item, enviados, agora);
            }
        });
    }

    // O item registra o avanço sabendo se outra transferência também anda agora.
    private void RegistrarAvanco(TransferItem item, long bytes, long agora)
    {
        // Tells the item whether any other active transfer advanced around this time.
        bool outroAndando = Active.Any(t => !ReferenceEquals(t, item) && t.AndandoAgora(agora));
        item.RegistrarProgresso(bytes, agora, outroAndando);
    }

    /// <summary>
    /// Unknown ids are ignored. A finished send moves to the top of Recent, trimmed like received
    /// ones.
    /// </summary>
    private void AoTerminarEnvio(string id, string? erro)
    {
        Dispatcher.UIThread.Post(() =>
        {
            TransferItem? item = Active.FirstOrDefault(t => t.TransferId == id);
            if (item is null)
            {
                return;
            }

            Active.Remove(item);
            item.IsDone = true;
            item.Failed = erro is not null;
            // The bar is shown full on both success and failure; Failed and Detail carry the
            // outcome.
            item.BytesTransferred = item.TotalBytes;
            item.Detail = erro is null ? AppTextos.T("enviado") : MotivoNaTela(erro);
            Recent.Insert(0, item);
            while (Recent.Count > TetoDeRecentes)
            {
                Recent.RemoveAt(Recent.Count - 1);
            }

            OnPropertyChanged(nameof(HasActive));
            OnPropertyChanged(nameof(HasRecent));
            OnPropertyChanged(nameof(HasTransfers));
            NotificarCabecalho();
            Status = erro is null ? "enviado" : Motivo(erro);
        });
    }

    /// <summary>
    /// Marks discovered devices linked or not. Hosts that are not connected are skipped, so their
    /// IsLinked flag stays as AoLigar last set it.
    /// </summary>
    private void AoMudarConectados()
    {
        HashSet<string> conectados = _servidor.ConnectedPeers.Select(p => p.Item1).ToHashSet(StringComparer.Ordinal);
        foreach (DeviceItem d in Devices)
        {
            if (d.IsHost && !conectados.Contains(d.DeviceId))
            {
                continue;
            }

            d.IsLinked = conectados.Contains(d.DeviceId);
        }

        // Drag pairs refresh what they remember after each peer change.
        _paresDoArrasto.LembrarOsMacs();

        // Send, header, Screen, clipboard and drag targets all depend on the connected set, so
        // each is refreshed.
        NotificarEnvio();
        NotificarCabecalho();

        // Os conectados mudaram: o Screen, o clipboard e o arrasto se refazem.
        ScreenUi.Atualizar();
        ClipboardTargetsChanged?.Invoke();
        AlvosDoArrastoMudaram?.Invoke();
    }

    /// <summary>
    /// O par renomeou o aparelho: o nome novo chega a todas as listas, à
    /// oferta em curso e ao Screen.
    /// </summary>
    private void AoRenomearPar(string deviceId, string nome)
    {
        // Reloads the pair list from the store, then updates every list, the shown offer and
        // Screen; AoMudarConectados then refreshes the dependent views.
        RecarregarPareados();
        foreach (DeviceItem d in Devices)
        {
            if (d.DeviceId == deviceId)
            {
                d.DisplayName = nome;
            }
        }

        TrocarNome(SendTargets, deviceId, nome);
        TrocarNome(MirrorTargets, deviceId, nome);

        // OfferFrom is re-raised only when the shown offer came from this device.
        if (CurrentOffer?.Renomear(deviceId, nome) == true)
        {
            OnPropertyChanged(nameof(OfferFrom));
        }

        _motorDoScreen?.Renomear(deviceId, nome);
        ScreenUi.Renomear(deviceId, nome);
        AoMudarConectados();
        ParRenomeado?.Invoke(deviceId, nome);
    }

    /// <summary>Um par trocou de nome (deviceId, nome novo).</summary>
    public event Action<string, string>? ParRenomeado;

    /// <summary>
    /// Entries are records replaced through "with", so the collection raises a replace; entries
    /// already carrying the name are left alone.
    /// </summary>
    internal static void TrocarNome(ObservableCollection<SendTargetItem> lista, string deviceId, string nome)
    {
        for (int i = 0; i < lista.Count; i++)
        {
            if (lista[i].DeviceId == deviceId && lista[i].DisplayName != nome)
            {
                lista[i] = lista[i] with { DisplayName = nome };
            }
        }
    }

    /// <summary>
    /// Clears the list at once; devices return as discovery finds them again.
    /// </summary>
    [RelayCommand]
    private void RescanDevices()
    {
        Devices.Clear();
        OnPropertyChanged(nameof(HasDevices));
        NotificarCabecalho();
        Status = "procurando aparelhos na rede…";
        _descoberta!.Rebrowse();
    }

    /// <summary>
    /// Only connected Android devices can be mirrored.
    /// </summary>
    private List<SendTargetItem> AlvosDeEspelho() =>
        AlvosDeEspelho(_servidor.ConnectedPeers, _confianca.All);

    /// <summary>
    /// Os conectados cujo par no cofre é Android.
    /// </summary>
    internal static List<SendTargetItem> AlvosDeEspelho(
        IReadOnlyList<(string Item1, string Item2)> conectados,
        IEnumerable<TrustedPeer> pares)
    {
        // Keeps the first trust entry per device id; a connected device is a target only if that
        // entry's platform is "android", in any case.
        Dictionary<string, TrustedPeer> porId = pares
            .DistinctBy(p => p.DeviceId, StringComparer.Ordinal)
            .ToDictionary(p => p.DeviceId, StringComparer.Ordinal);
        return conectados
            .Where(par => porId.TryGetValue(par.Item1, out TrustedPeer? p)
                          && p.Platform.Equals("android", StringComparison.OrdinalIgnoreCase))
            .Select(par => new SendTargetItem(par.Item1, par.Item2))
            .ToList();
    }

    // ── Espelhamento e câmera ────────────────────────────────────────────────

    /// <summary>
    /// Há ao menos um aparelho que pode ser espelhado.
    /// </summary>
    public bool CanMirrorAny => AlvosDeEspelho().Count > 0;

    [RelayCommand]
    private void StartMirror() => Pedir(MirrorSource.Screen);

    [RelayCommand]
    private void StartCamera() => Pedir(MirrorSource.Camera);

    /// <summary>
    /// Checks the licence first. No target sets a status, one target is requested directly, and
    /// several open the MirrorTo page.
    /// </summary>
    private void Pedir(MirrorSource origem)
    {
        if (!ExigirLicenca("espelhamento"))
        {
            return;
        }

        List<SendTargetItem> alvos = AlvosDeEspelho();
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
        foreach (SendTargetItem alvo in alvos)
        {
            MirrorTargets.Add(alvo);
        }

        // The prompt is re-raised before the page opens, so it matches the source stored above.
        OnPropertyChanged(nameof(MirrorPrompt));
        Screen = CurtainScreen.MirrorTo;
    }

    /// <summary>Pergunta do MirrorTo conforme a origem pedida (espelho ou câmera).</summary>
    public string MirrorPrompt =>
        AppTextos.T(_origemPedida == MirrorSource.Camera
            ? "Usar a câmera de qual aparelho?"
            : "Espelhar qual aparelho?");

    [RelayCommand]
    private void ChooseMirrorTarget(SendTargetItem? alvo)
    {
        // The page returns to Devices even when no target came with the click.
        Screen = CurtainScreen.Devices;
        if (alvo is null)
        {
            return;
        }

        MirrorRequested?.Invoke(alvo.DeviceId, alvo.DisplayName, _origemPedida);
    }

    [RelayCommand]
    private void CancelMirror()
    {
        // Clears the targets and closes the page; no request is made.
        MirrorTargets.Clear();
        Screen = CurtainScreen.Devices;
    }

    public event Action<string, string, MirrorSource>? MirrorRequested;

    /// <summary>
    /// O servidor em si, para a janela do espelho.
    /// </summary>
    public ControlServer Server => _servidor;

    /// <summary>
    /// Everything that depends on the connected peer list is re-raised together.
    /// </summary>
    private void NotificarEnvio()
    {
        OnPropertyChanged(nameof(CanSend));
        OnPropertyChanged(nameof(DestinationText));
        OnPropertyChanged(nameof(DestinationBrush));
        OnPropertyChanged(nameof(EmptyHint));
        OnPropertyChanged(nameof(CanMirrorAny));
    }

    [RelayCommand]
    private void OpenDownloads()
    {
        // The folder is created first, so the shell open does not fail on a missing folder.
        Directory.CreateDirectory(Settings.DownloadsPath);
        Process.Start(new ProcessStartInfo(Settings.DownloadsPath) { UseShellExecute = true });
    }

    /// <summary>
    /// The link layer is told on the calling thread, before the UI filtering, including about this
    /// PC's own record.
    /// </summary>
    private void AoAchar(DiscoveredDevice descoberto)
    {
        _ligacoes.Noticed(descoberto);
        Dispatcher.UIThread.Post(() =>
        {
            if (descoberto.Record.DeviceId == _identidade.DeviceId)
            {
                return; // The discovery sees this PC itself.
            }

            DeviceItem? existing = Devices.FirstOrDefault(d => d.DeviceId == descoberto.Record.DeviceId);
            // A device already listed only updates its address and port.
            if (existing is not null)
            {
                existing.Host = descoberto.PreferredAddress?.ToString() ?? string.Empty;
                existing.Port = descoberto.Port;
                existing.Endpoint = $"{descoberto.PreferredAddress}:{descoberto.Port}";
                return;
            }

            // New devices are marked paired if their announced fingerprint is in the trust store.
            DeviceItem item = new(descoberto)
            {
                IsPaired = _confianca.Find(descoberto.Record.Fingerprint) is not null,
            };
            Devices.Add(item);
            OnPropertyChanged(nameof(HasDevices));
            NotificarCabecalho();
            Status = Devices.Count == 1 ? "1 aparelho na rede" : $"{Devices.Count} aparelhos na rede";
        });
    }

    /// <summary>
    /// Posted to the UI thread. It marks matching devices, sets the status and refreshes sending,
    /// header and curtain.
    /// </summary>
    private void AoLigar(PeerLinkEvent evento)
    {
        Dispatcher.UIThread.Post(() =>
        {
            foreach (DeviceItem d in Devices)
            {
                if (d.DeviceId == evento.DeviceId)
                {
                    d.IsLinked = evento.Connected;
                }
            }

            Status = evento.Connected
                ? evento.DisplayName + " conectado"
                : evento.DisplayName + " desconectou";
            NotificarEnvio();
            NotificarCabecalho();
            // Os itens da cortina acompanham a conexão.
            AtualizarCortina();

            // A new session gets the drag state sent to it.
            if (evento.Connected)
            {
                _paresDoArrasto.AbriuASessao(evento.DeviceId);
            }
        });
    }

    /// <summary>
    /// StatusBrush and the curtain header share the same sources, so they are refreshed together.
    /// </summary>
    private void NotificarCabecalho()
    {
        OnPropertyChanged(nameof(StatusBrush));
        AtualizarCabecalhoDaCortina();
    }

    // ── The window asks ──────────────────────────────────────────────────────
    public event Action? SettingsRequested;

    public event Action? QuitRequested;

    /// <summary>
    /// Set by the window; ChooseDownloads does nothing while it is null.
    /// </summary>
    public Func<Task<string?>>? FolderPicker { get; set; }

    /// <summary>Escolhe os arquivos a enviar (o diálogo nativo do Avalonia).</summary>
    public Func<Task<IReadOnlyList<string>>>? FilePicker { get; set; }

    public Func<Task<IReadOnlyList<string>>>? PickFilesAsync { get; set; }

    [RelayCommand]
    private void OpenSettings() => SettingsRequested?.Invoke();

    [RelayCommand]
    private void Quit() => QuitRequested?.Invoke();

    /// <summary>
    /// A cancelled or empty choice leaves the downloads folder unchanged.
    /// </summary>
    [RelayCommand]
    private async Task ChooseDownloads()
    {
        if (FolderPicker is null)
        {
            return;
        }

        string? chosen = await FolderPicker();
        if (string.IsNullOrEmpty(chosen))
        {
            return;
        }

        DownloadsPath = chosen;
        Status = "pasta de recebidos atualizada";
    }

    /// <summary>
    /// IPv4 only; any SocketException gives null, which turns off announcing.
    /// </summary>
    private static IPAddress? EnderecoLocal()
    {
        // The UDP connect doesn't send anything: it just picks a route and the
        // kernel fills in the local address.
        try
        {
            using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.Connect("8.8.8.8", 53);
            // LocalEndPoint holds the address the chosen route would use; anything other than an
            // IPEndPoint gives null.
            return (socket.LocalEndPoint as IPEndPoint)?.Address;
        }
        catch (SocketException)
        {
            return null;
        }
    }

    // ── Tablet como monitor ──────────────────────────────────────────────────

    public ScreenViewModel ScreenUi { get; }

    /// <summary>
    /// Returns an empty list while _servidor is unassigned, because ScreenUi is built before the
    /// server.
    /// </summary>
    private IReadOnlyList<ScreenTabletItem> TabletsDoScreen() =>
        _servidor is null
            ? Array.Empty<ScreenTabletItem>()
            : TabletsDoScreen(_servidor.ConnectedPeers, _confianca.All, _servidor.PeerCapabilities);

    /// <summary>
    /// Os aparelhos conectados que podem ser monitor: Android, ou iOS que
    /// declarou o cliente do Screen.
    /// </summary>
    internal static IReadOnlyList<ScreenTabletItem> TabletsDoScreen(
        IReadOnlyList<(string DeviceId, string DisplayName)> conectados,
        IEnumerable<TrustedPeer> pares,
        Func<string, IReadOnlySet<string>> capacidades)
    {
        // One trust entry per device id, the first found. Android always qualifies; iOS qualifies
        // only with the "screen.client" capability. E.g. a connected iOS device without it is left
        // out.
        var porId = pares
            .DistinctBy(p => p.DeviceId, StringComparer.Ordinal)
            .ToDictionary(p => p.DeviceId, StringComparer.Ordinal);
        var tablets = new List<ScreenTabletItem>();
        tablets.AddRange(conectados
            .Where(par => porId.TryGetValue(par.DeviceId, out TrustedPeer? p)
                          && (p.Platform.Equals("android", StringComparison.OrdinalIgnoreCase)
                              || (EIos(p.Platform) && capacidades(par.DeviceId).Contains("screen.client"))))
            .Select(par => new ScreenTabletItem(par.DeviceId, par.DisplayName)));
        return tablets;
    }

    /// <summary>
    /// Grava no cofre o cabo ligado a um par (<see cref="ScreenEvent.UsbBound"/>)
    /// ou a abertura automática pelo cabo (<see cref="ScreenEvent.UsbAutoLigado"/>).
    /// Devolve se mexeu no cofre.
    /// </summary>
    internal static bool GravarCaboNoPar(
        ScreenEvent evento, TrustStore confianca, Action<string> registrar)
    {
        // Only the two cable events write to the store. A peer missing from the store is logged
        // and reported as no change.
        try
        {
            switch (evento)
            {
                case ScreenEvent.UsbBound liga:
                    confianca.BindUsbSerial(liga.Serial, liga.DeviceId);
                    registrar("screen: cabo " + liga.Serial + " ligado a " + liga.DeviceId);
                    return true;
                case ScreenEvent.UsbAutoLigado auto:
                    confianca.SetScreenUsbAuto(true, auto.DeviceId);
                    registrar("screen: cabo de " + auto.DeviceId + " abre sozinho (sempre neste tablet)");
                    return true;
                default:
                    return false;
            }
        }
        catch (UnknownPeerException ex)
        {
            // O par sumiu entre o evento e a gravação: nada a gravar.
            registrar("screen: o cabo não foi gravado: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Compares the platform to "ios" ordinally, ignoring case.
    /// </summary>
    private static bool EIos(string plataforma) => string.Equals(plataforma, "ios", StringComparison.OrdinalIgnoreCase);

    /// <summary>O par pareado com este deviceId é iOS.</summary>
    internal static bool EhParIos(IEnumerable<TrustedPeer> pares, string deviceId) =>
        pares.Any(p => string.Equals(p.DeviceId, deviceId, StringComparison.Ordinal) && EIos(p.Platform));

    /// <summary>
    /// Os pares que têm cabo lembrado: algum serial USB ou a abertura
    /// automática ligada.
    /// </summary>
    internal static IReadOnlyList<CaboLembrado> CabosLembrados(IEnumerable<TrustedPeer> pares)
    {
        // A pair counts when it has at least one USB serial or automatic cable opening set to
        // true; null serials or null auto count as none.
        var lembrados = new List<CaboLembrado>();
        lembrados.AddRange(pares
            .Where(p => (p.UsbSerials is { Count: > 0 }) || p.ScreenUsbAuto == true)
            .Select(p => new CaboLembrado(p.DeviceId, p.DisplayName)));
        return lembrados;
    }

    /// <summary>Os eventos do cabo gravam no par; só mexe na tela se o cofre mudou.</summary>
    private void AoEventoDoCabo(ScreenEvent evento)
    {
        // The view refreshes only when the store actually changed.
        if (GravarCaboNoPar(evento, _confianca, Diagnostico.Escrever))
        {
            Dispatcher.UIThread.Post(ScreenUi.Atualizar);
        }
    }

    /// <summary>
    /// Forgetting a cable for an unknown device is logged and otherwise ignored.
    /// </summary>
    private void EsquecerCaboDoPar(string deviceId)
    {
        try
        {
            _confianca.ForgetUsbSerials(deviceId);
        }
        catch (UnknownPeerException ex)
        {
            Diagnostico.Escrever("screen: esquecer o cabo: " + ex.Message);
        }
    }

    /// <summary>Licença viva para o monitor.</summary>
    private bool LicencaDoScreen() => _licenca is not null && _licenca.Direito.IsEntitled;

    /// <summary>O monitor reconfere a licença na hora do pedido.</summary>
    private bool ExigirLicencaDoScreen()
    {
        // Rereads the licence like ExigirLicenca, but only logs the block instead of switching
        // page.
        AtualizarLicenca();
        if (!IsEntitled)
        {
            Diagnostico.Escrever("monitor bloqueado: sem licença");
        }
        return IsEntitled;
    }

    // ── Arrasto ──────────────────────────────────────────────────────────────

    public RecepcaoDoArrasto Arrasto { get; }

    public ArrastoPainel ArrastoUi { get; }

    public SaidaPelaBorda SaidaDoArrasto { get; }

    public event Action? AlvosDoArrastoMudaram;

    /// <summary>Pediram a página "Organizar aparelhos".</summary>
    public event Action? OrganizarRequested;

    /// <summary>
    /// Os alvos das bordas do arrasto (<see cref="ParesDoArrasto.Alvos"/>).
    /// </summary>
    public IReadOnlyList<Obvevo.Core.Drag.ArranjoDasBordas.Alvo> AlvosDoArrasto()
        => _paresDoArrasto.Alvos();

    /// <summary>
    /// O modelo da página "Organizar aparelhos".
    /// </summary>
    public OrganizarAparelhos CriarOrganizar() => new(
        _ajustesDoArrasto,
        AparelhosDoOrganizar,
        () => _confianca.All.Select(p => p.DeviceId).ToHashSet(StringComparer.Ordinal),
        () => DisplayName);

    /// <summary>
    /// O item "Organizar aparelhos" da cortina, montado com os aparelhos do
    /// arrasto, os alvos e o arranjo.
    /// </summary>
    public BandejaDoArrasto.Item ItemDoOrganizar() => BandejaDoArrasto.Montar(
        AparelhosDoOrganizar().Count(a => a.ArrastoLigado),
        AlvosDoArrasto(),
        _ajustesDoArrasto.Arranjo);

    /// <summary>
    /// One entry per device id, the most recent pairing, sorted by display name and then id, both
    /// ordinally.
    /// </summary>
    private IReadOnlyList<TrustedPeer> ParesNaOrdem()
    {
        var pares = new List<TrustedPeer>();
        pares.AddRange(_confianca.All
                .GroupBy(p => p.DeviceId, StringComparer.Ordinal)
                .Select(g => g.OrderByDescending(p => p.PairedAt).First())
                .OrderBy(p => p.DisplayName, StringComparer.Ordinal)
                .ThenBy(p => p.DeviceId, StringComparer.Ordinal));
        return pares;
    }

    /// <summary>
    /// Delegates to the drag pairs, which the organizer page and tray item share.
    /// </summary>
    private IReadOnlyList<AparelhoDoOrganizar> AparelhosDoOrganizar() => _paresDoArrasto.DoOrganizar();

    /// <summary>O arranjo que um par mandou.</summary>
    public void ReceberEspelho(string de, DragArrange espelho)
        => _paresDoArrasto.ReceberEspelho(de, espelho);

    /// <summary>
    /// A sessão com o aparelho abriu: o estado do arrasto vai para ele.
    /// </summary>
    public void MandarEstadoAoMac(string deviceId) => _paresDoArrasto.AbriuASessao(deviceId);

    /// <summary>
    /// O arrasto depende da licença; sem serviço de licença, vale como licenciado.
    /// </summary>
    private bool LicencaDoArrasto() => _licenca?.Direito.IsEntitled ?? true;

    /// <summary>
    /// O arrasto esbarrou na falta de licença: abre a tela da licença, a não
    /// ser que a cortina já mostre outra tela.
    /// </summary>
    private void ArrastoSemLicenca()
    {
        // When another page is showing, the block is only logged, so a pending decision is not
        // replaced by the License page.
        if (Screen != CurtainScreen.Devices)
        {
            Diagnostico.Escrever($"arrastar bloqueado: sem licença (a tela {Screen} fica)");
            return;
        }

        ExigirLicenca("arrastar");
    }

    // ── Fechamento ───────────────────────────────────────────────────────────

    public bool ReabreAoSair { get; set; }

    /// <summary>
    /// Tears down the subscriptions and services built in the constructor.
    /// </summary>
    public void Dispose()
    {
        DescartarAtualizacao();

        // Closes every notification still on screen before the services go away.
        Notificacoes.FecharTodas();
        if (_motorDoScreen is { } motor)
        {
            // Copied before the engine's Dispose, so the engine sees the reopen choice while it
            // shuts down.
            motor.ReabreAoSair = ReabreAoSair;
        }

        _motorDoScreen?.Dispose();

        ScreenUi.Dispose();
        _relogio.Stop();
        _clipboard?.Dispose();
        _ligacoes.Dispose();
        // The server is disposed after the clipboard and links that send through it, and before
        // discovery.
        _servidor.Dispose();
        _descoberta.Dispose();
    }
}
