/*
 * Runs the device-facing side of the protocol over mutual TLS. It accepts connections on an
 * all-interfaces listener and on an on-demand loopback listener, and it can also adopt connections
 * this side dialed. The first frame decides the route: a `session.hello` with role `screen` goes
 * to the screen host once `ScreenChannelPolicy` authorizes it, and anything else becomes a
 * `ControlChannel` whose messages a per-connection `Sessao` dispatches by type. That covers
 * pairing, transfers, clipboard, drag and notifications. State shared between connections lives in
 * concurrent maps keyed by device id, bulk token, transfer id and clipboard id. A session only
 * enters `_sessoes` after a trusted hello, a trusted `hello_ack` or a phone pairing, and the
 * public send methods refuse any device not registered there.
 */
using System.Buffers.Text;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Collections.Concurrent;
using Obvevo.Core.Clipboard;
using Obvevo.Core.Identity;
using Obvevo.Core.Pairing;
using Obvevo.Core.Protocol;
using Obvevo.Core.Screen.Api;
using Obvevo.Core.Screen.Policy;
using Obvevo.Core.Settings;
using Obvevo.Core.Transfers;

namespace Obvevo.Core.Transport;

/// <summary>
/// O canal de controle: escuta conexões do aparelho, faz o mTLS, lê a
/// primeira mensagem e decide o que é aquela conexão — pareamento ou
/// controle de um par já confiável.
/// </summary>
public sealed class ControlServer : IDisposable
{
    /// <summary>
    /// Supplies the local certificate for every mutual TLS handshake, plus the device id and
    /// fingerprint this side sends in hellos, acks and pairing proofs.
    /// </summary>
    private readonly DeviceIdentity _identidade;
    private readonly TrustStore _confianca;
    private readonly AppSettings _ajustes;
    /// <summary>
    /// Cancelled by `Dispose`. Its token ends the accept loops, and send paths fall back to it
    /// whenever the caller's token cannot be cancelled.
    /// </summary>
    private readonly CancellationTokenSource _parar = new();
    private TcpListener? _escuta;
    /// <summary>
    /// Accepted incoming transfers, keyed by their bulk token. A `role="bulk"` hello is bound to a
    /// transfer only when its token is found here, and `Descartar` removes the entry again.
    /// </summary>
    private readonly ConcurrentDictionary<string, IncomingTransfer> _liberadas = new();
    /// <summary>
    /// Incoming transfers still live, keyed by transfer id. `Concluir`, `Cancelar`, `Falhar`,
    /// `BulkFechou` and `Encerrar` treat absence from this map as "already finished or discarded".
    /// </summary>
    private readonly ConcurrentDictionary<string, IncomingTransfer> _emCurso = new();
    /// <summary>
    /// For each live incoming transfer, the control channel that carried its offer. `Falhar` uses
    /// it to send `transfer.cancel` back to the sender.
    /// </summary>
    private readonly ConcurrentDictionary<string, ControlChannel> _remetentes = new();
    /// <summary>Quanto o fim do arquivo espera o antivírus antes de desistir.</summary>
    internal TimeSpan PacienciaNoFim { get; set; } = IncomingTransfer.DefaultEndPatience;
    /// <summary>Envios aceitos à espera do canal de bytes do aparelho, por <c>bulkToken</c>.</summary>
    private readonly ConcurrentDictionary<string, EnvioPendente> _saindo = new();

    /// <summary>
    /// As sessões de controle, por dispositivo. O registro é o que diz que o
    /// aparelho chegou de fato, nunca o par conhecido no trust store.
    /// </summary>
    private readonly ConcurrentDictionary<string, Sessao> _sessoes = new();

    /// <summary>
    /// Replaced as a whole by `DefinirCoresDoArrastoAsync` and never mutated in place, so
    /// `EmpurrarCorAsync` reads either the old map or the new one. Keys are device ids compared
    /// ordinally.
    /// </summary>
    private volatile IReadOnlyDictionary<string, CorDaBorda> _coresDoArrasto =
        new Dictionary<string, CorDaBorda>(StringComparer.Ordinal);

    /// <summary>
    /// Consulted only when auto-accept would take an offer; when it returns false, the offer goes
    /// to the user instead.
    /// </summary>
    public Func<bool> IsEntitled { get; init; } = () => true;

    /// <summary>
    /// Outgoing manual clipboard sends waiting for a `clipboard.ack`, keyed by clipboard id. The
    /// stored device id makes sure an ack from a different device cannot complete another device's
    /// wait.
    /// </summary>
    private readonly ConcurrentDictionary<string, (string DeviceId, TaskCompletionSource<ClipboardAck> Espera)> _acksEsperados = new();

    /// <summary>Uma conexão de loopback caiu antes de virar sessão; leva a porta de origem.</summary>
    public event Action<int>? LoopbackSemSessao;
    /// <summary>
    /// Passed on to every `IncomingTransfer` that `OfertaAsync` creates.
    /// </summary>
    internal Action<string>? AoFecharParcial { get; set; }

    /// <summary>
    /// Maps a file-end failure to the reason code reported through `TransferFailed`. Any other
    /// failure yields null, and `Falhar` then uses its own reason code.
    /// </summary>
    internal static string? CausaDoFim(FileEndFailure falha) => falha switch
    {
        FileEndFailure.Antivirus => "antivirus",
        FileEndFailure.Locked => "file_locked",
        FileEndFailure.Missing => "file_missing",
        _ => null,
    };

    /// <summary>
    /// `screen` is optional. When no invite token store is given, a new one is created, so invites
    /// issued and consumed here always share one store.
    /// </summary>
    public ControlServer(
        DeviceIdentity identidade,
        TrustStore confianca,
        AppSettings ajustes,
        IScreenHosting? screen = null,
        ScreenInviteTokens? convitesScreen = null)
    {
        _identidade = identidade;
        _confianca = confianca;
        _ajustes = ajustes;
        _screen = screen;
        _convitesScreen = convitesScreen ?? new ScreenInviteTokens();
    }

    /// <summary>
    /// Dereferenced with the null-forgiving operator only after `HostsScreen` is checked, or after
    /// `ScreenChannelPolicy`, which receives `HostsScreen`, accepts a screen connection.
    /// </summary>
    private readonly IScreenHosting? _screen;
    private readonly ScreenInviteTokens _convitesScreen;
    /// <summary>
    /// Created at most once by `StartLoopbackListener`. Both that method and `Dispose` access it
    /// only while holding `_travaLoopback`.
    /// </summary>
    private TcpListener? _escutaLoopback;
    private readonly Lock _travaLoopback = new();
    /// <summary>
    /// Only one pair.invite may wait for the user at a time. It is set when PairRequested fires and
    /// cleared on accept or reject, or when the asking session ends.
    /// </summary>
    private volatile bool _pedidoAberto;

    /// <summary>
    /// Message of the `TimeoutException` that `EsperarRespostaAsync` throws when a reply misses its
    /// deadline. It is public so callers can recognise that outcome.
    /// </summary>
    public const string AparelhoNaoRespondeu = "o aparelho não respondeu";

    /// <summary>
    /// A escuta de screen é separada da de controle: uma conexão com papel
    /// screen nunca abre o canal de arquivos.
    /// </summary>
    public bool HostsScreen => ScreenCapabilities.HostsScreen(_screen);

    /// <summary>
    /// Advertised in `session.hello_ack` on incoming control connections and in a successful
    /// `pair.result`. `HandlesClipboard` is passed twice, once for each clipboard-related slot the
    /// helper takes.
    /// </summary>
    public IReadOnlyList<string> Capabilities => ScreenCapabilities.Advertised(
        HostsScreen, false, HandlesClipboard, HandlesClipboard,
        HandlesDrag, HandlesDragEdges, HandlesDragColor, HandlesSessionRename,
        HandlesNotificationMirror);

    /// <summary>
    /// Capacidades anunciadas na conexão de <c>role="screen"</c>: a janela
    /// screen e, se o clipboard estiver ligado, também o clipboard.
    /// </summary>
    public IReadOnlyList<string> ScreenChannelCapabilities => ScreenCapabilities.Advertised(
        HostsScreen, false, HandlesClipboard, false, false, false, false, false, false);

    /// <summary>
    /// Capabilities this side declares when it is the client. Bulk hellos send this list unchanged,
    /// and `CapabilitiesDaSessaoCom` extends it for outgoing control hellos.
    /// </summary>
    public IReadOnlyList<string> ClientCapabilities => ScreenCapabilities.AsClientWith(
        HandlesClipboard, HandlesClipboard);

    /// <summary>
    /// Builds the capability list for an outgoing control hello, tailored to the peer's stored
    /// platform. For example, with rename, drag and edges enabled but color disabled: an
    /// `"android"` peer gets the client list plus `session.rename`, `drag` and `drag.edges`. A
    /// `"macos"` peer with computer drag and color gets `drag.computer`, `drag.edges` and
    /// `drag.color`. Any other platform gets no drag entries at all.
    /// </summary>
    public IReadOnlyList<string> CapabilitiesDaSessaoCom(string? plataforma)
    {
        IReadOnlyList<string> capacidades = HandlesSessionRename
            ? [.. ClientCapabilities, "session.rename"]
            : ClientCapabilities;
        // Screen hosting is offered only to iOS peers, and `screen.usbmux` is added only when the
        // backend reports support for it.
        if (EhIos(plataforma) && HostsScreen)
        {
            capacidades = _screen!.SupportsUsbmux
                ? [.. capacidades, "screen.host", "screen.usbmux"]
                : [.. capacidades, "screen.host"];
        }
        // Without a `DragReceived` subscriber, no drag entry is added, whatever the init flags
        // say.
        if (!HandlesDrag)
            return capacidades;
        // Com celulares, a borda do arrasto; com o Mac, o arrasto entre computadores.
        if (EhCelular(plataforma))
        {
            if (!HandlesDragEdges)
                return capacidades;
            if (HandlesDragColor)
                return [.. capacidades, "drag", "drag.edges", "drag.color"];
            return [.. capacidades, "drag", "drag.edges"];
        }
        if (EhMac(plataforma) && HandlesDragComputer)
        {
            IReadOnlyList<string> comMac = HandlesDragEdges
                ? [.. capacidades, "drag.computer", "drag.edges"]
                : [.. capacidades, "drag.computer"];
            return HandlesDragColor ? [.. comMac, "drag.color"] : comMac;
        }
        return capacidades;
    }

    /// <summary>
    /// Compares case-insensitively, so `"iOS"` and `"Android"` match; a null platform matches
    /// neither.
    /// </summary>
    internal static bool EhCelular(string? plataforma)
        => string.Equals(plataforma, "ios", StringComparison.OrdinalIgnoreCase)
        || string.Equals(plataforma, "android", StringComparison.OrdinalIgnoreCase);

    internal static bool EhMac(string? plataforma)
        => string.Equals(plataforma, "macos", StringComparison.OrdinalIgnoreCase);

    internal static bool EhIos(string? plataforma)
        => string.Equals(plataforma, "ios", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Evaluated on every read. What gets advertised therefore depends on who is subscribed at the
    /// moment a hello or ack is built.
    /// </summary>
    public bool HandlesClipboard
        => ClipboardReceived != null && ClipboardRequested != null;

    public bool HandlesDrag => DragReceived != null;
    /// <summary>
    /// Set once at construction. These flags gate both what is advertised and whether incoming
    /// `drag.edge`, `drag.arrange`, `session.rename` and notification messages are acted upon.
    /// </summary>
    public bool HandlesDragEdges { get; init; }
    public bool HandlesDragComputer { get; init; }
    public bool HandlesDragColor { get; init; }
    public bool HandlesSessionRename { get; init; }
    public bool HandlesNotificationMirror { get; init; }

    /// <summary>
    /// Stays 0 until `Start` has bound the listener.
    /// </summary>
    public int Port { get; private set; }

    // Só quem detém estes bytes consegue provar o pareamento na janela certa.
    public PairingInvitation? Invitation { get; set; }

    /// <summary>
    /// Raised from accept loops, channel callbacks and user-decision callbacks, so subscribers can
    /// be called from several threads at once.
    /// </summary>
    public event Action<string>? Log;
    public event Action<PairedEvent>? Paired;
    /// <summary>A oferta chegou — a resposta é do usuário.</summary>
    public event Action<PendingOffer>? OfferReceived;
    /// <summary>Uma oferta aceita sozinha depois de confirmar a licença.</summary>
    public event Action<TransferOffer>? OfferAutoAccepted;
    /// <summary>
    /// When nobody subscribes, every `pair.invite` is answered with `rejected_by_user`.
    /// </summary>
    public event Action<PendingPairRequest>? PairRequested;
    public event Action<TransferProgressEvent>? TransferProgress;
    public event Action<TransferFinishedEvent>? TransferFinished;
    /// <summary>
    /// Arguments are the transfer id and a reason code such as `disconnected`, `io_error`,
    /// `checksum_mismatch`, or the sender's cancel reason.
    /// </summary>
    public event Action<string, string>? TransferFailed;
    /// <summary>Um par entrou ou saiu da lista de conectados.</summary>
    public event Action? PeersChanged;

    /// <summary>O par foi renomeado — pelo <c>session.rename</c> ou pelo nome
    /// do hello/<c>session.hello_ack</c>.</summary>
    public event Action<string, string>? PeerRenamed;

    /// <summary>Do lado que mandou: a oferta saiu.</summary>
    public event Action<string, string, string, long, int>? OutgoingStarted;

    /// <summary>Bytes já enviados da transferência.</summary>
    public event Action<string, long>? OutgoingProgress;

    /// <summary>Terminou: <c>null</c> aceito e entregue, o motivo da recusa ou
    /// o texto do erro em caso de falha.</summary>
    public event Action<string, string?>? OutgoingFinished;

    /// <summary>O aparelho respondeu a um screen.invite.</summary>
    public event Action<string, Obvevo.Core.Screen.Protocol.ScreenInviteResponsePayload>? ScreenInviteResponded;

    /// <summary>
    /// Raised with the device id after a `screen.cable_hint` payload has parsed under strict JSON.
    /// </summary>
    public event Action<string>? ScreenCableHintReceived;

    public event Action<ClipboardReceivedEvent>? ClipboardReceived;
    /// <summary>O aparelho pediu o que há na área de transferência do PC — a resposta é do usuário.</summary>
    public event Action<PendingClipboardRequest>? ClipboardRequested;
    public event Action<string, DragMessage>? DragReceived;

    /// <summary>O arranjo das telas que o outro computador mandou.</summary>
    public event Action<string, DragArrange>? ArrangeReceived;

    public event Action<string, string, NotificationMirror>? NotificationMirrored;
    public event Action<string, string>? NotificationRemoved;
    /// <summary>
    /// In this class it is raised only for refused screen connections, carrying the remote endpoint
    /// text and the reason.
    /// </summary>
    public event Action<string, string>? ConnectionRejected;

    /// <summary>
    /// Binds port 0 on every interface so the operating system picks a free port, reads the real
    /// port back into `Port`, and starts the accept loop in the background.
    /// </summary>
    public void Start()
    {
        _escuta = new TcpListener(IPAddress.Any, 0);
        _escuta.Start();
        Port = ((IPEndPoint)_escuta.LocalEndpoint).Port;

        Log?.Invoke($"canal de controle na porta {Port}");
        // The local copy pins the lambda to this listener object rather than to whatever the field
        // holds later.
        var escuta = _escuta;
        _ = Task.Run(() => AceitarAsync(escuta, false, _parar.Token));
    }

    /// <summary>
    /// Abre a escuta de loopback sob demanda, em vez de logo no início — é
    /// por ela que chega a conexão que vem pelo cabo.
    /// </summary>
    public int StartLoopbackListener()
    {
        // The lock makes concurrent callers share one listener: once it exists, every later call
        // just returns its port.
        lock (_travaLoopback)
        {
            if (_escutaLoopback is { } jaAberta)
                return ((IPEndPoint)jaAberta.LocalEndpoint).Port;

            // Bound to loopback only, on an OS-chosen port, and accepted with the same mutual TLS
            // as network connections.
            var escuta = new TcpListener(IPAddress.Loopback, 0);
            escuta.Start();
            _escutaLoopback = escuta;

            var porta = ((IPEndPoint)escuta.LocalEndpoint).Port;
            Log?.Invoke($"listener de loopback do cabo na porta {porta}");
            _ = Task.Run(() => AceitarAsync(escuta, true, _parar.Token));
            return porta;
        }
    }

    /// <summary>
    /// Aceita e atende uma escuta até ela cair. <paramref name="loopback"/>
    /// diz de onde veio a conexão; o mTLS vale do mesmo jeito nos dois casos.
    /// </summary>
    private async Task AceitarAsync(TcpListener escuta, bool loopback, CancellationToken ct)
    {
        // Keeps accepting until the server's token is cancelled. Each accepted client is handed
        // off at once, so the loop goes straight back to waiting.
        while (!ct.IsCancellationRequested)
        {
            TcpClient tcp;
            // Cancellation, or the listener being stopped and disposed, ends the loop quietly. A
            // socket error is logged and the loop continues, unless shutdown is already under way.
            try { tcp = await escuta.AcceptTcpClientAsync(ct); }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException e)
            {
                if (ct.IsCancellationRequested) break;
                Log?.Invoke("falha ao aceitar: " + e.Message);
                continue;
            }

            // For a loopback connection, the remote port is recorded (0 if the endpoint is
            // unavailable) so that `LoopbackSemSessao` can say which cable connection died.
            var origem = loopback
                ? (ConnectionOrigin)new ConnectionOrigin.Loopback(((IPEndPoint?)tcp.Client.RemoteEndPoint)?.Port ?? 0)
                : ConnectionOrigin.Network.Instance;
            // Cada conexão no seu próprio Task: um par lento não segura o laço de accept.
            _ = Task.Run(() => AtenderAsync(tcp, origem, ct), ct);
        }
    }

    /// <summary>
    /// Owns one accepted TCP client from handshake to close. Whatever happens, the TLS wrapper and
    /// the socket are disposed in the finally block.
    /// </summary>
    private async Task AtenderAsync(TcpClient tcp, ConnectionOrigin origem, CancellationToken ct)
    {
        var de = tcp.Client.RemoteEndPoint?.ToString() ?? "?";

        ConnectedPeer? par = null;
        try
        {
            // Turns off Nagle's algorithm so small control frames go out immediately instead of
            // being batched.
            tcp.NoDelay = true;

            // A failure here means no mutual TLS session exists, and `par` stays null. The catch
            // block relies on that to decide whether it must report the loopback failure itself.
            par = await MutualTls.AcceptAsync(_identidade, tcp, null, ct);
            Log?.Invoke($"conexão de {de} — {par.Stream.SslProtocol}");

            await AtenderFluxoAsync(par.Stream, par.Fingerprint, origem, de, ct);
        }
        catch (Exception e)
        {
            Log?.Invoke($"{de}: {e.Message}");

            // Só a rejeição antes do mTLS avisa aqui; depois dele, quem avisa
            // é a leitura do primeiro frame.
            if (par is null)
                AvisarLoopbackSemSessao(origem, ct);
        }
        finally
        {
            // Disposal order: the TLS wrapper first, then the raw socket.
            par?.Dispose();
            tcp.Dispose();
        }
    }

    /// <summary>
    /// De uma conexão loopback que acabou sem chegar a ser uma sessão.
    /// </summary>
    private void AvisarLoopbackSemSessao(ConnectionOrigin origem, CancellationToken ct)
    {
        // Reports only loopback connections, and stays silent during shutdown so that stopping the
        // server does not look like cable failures.
        if (origem is ConnectionOrigin.Loopback { RemotePort: var porta } && !ct.IsCancellationRequested)
            LoopbackSemSessao?.Invoke(porta);
    }

    /// <summary>
    /// Takes an already authenticated stream, so it can serve any stream that has passed mutual
    /// TLS, not only a socket accepted here.
    /// </summary>
    internal async Task AtenderFluxoAsync(
        Stream fluxo,
        byte[] fingerprint,
        ConnectionOrigin origem,
        string de,
        CancellationToken ct)
    {
        // Uma conexão de screen não fala o protocolo de controle: a primeira
        // leitura decide, antes de qualquer canal aberto.
        ControlChannel.FirstFrame primeiroFrame;
        try
        {
            // If reading the first frame fails, the loopback report happens here and the exception
            // is rethrown. `AtenderAsync` then sees a non-null `par` and does not report a second
            // time.
            primeiroFrame = await ControlChannel.ReadFirstFrameAsync(fluxo, ct);
        }
        catch
        {
            AvisarLoopbackSemSessao(origem, ct);
            throw;
        }
        var primeira = primeiroFrame.Hello;
        // Only a `session.hello` whose role is exactly `screen` is diverted. Bytes read past that
        // hello are handed to the screen engine as leftover data.
        if (primeira?.Type == "session.hello" && primeira.Field("role") == "screen")
        {
            await AtenderScreenAsync(fluxo, fingerprint, origem, de, primeira, primeiroFrame.Leftover, ct);
            return;
        }

        // Trust is looked up once from the certificate fingerprint. The session can become trusted
        // later on this same connection by completing pairing.
        var conhecido = _confianca.Find(fingerprint);
        var sessao = new Sessao(this, fingerprint, confiavel: conhecido is not null);

        // The already-read first frame is given to the channel, so the hello is processed as the
        // first message instead of being lost.
        using var canal = new ControlChannel(fluxo, primeiroFrame.Bytes);
        var fim = new TaskCompletionSource();
        // The session ends when either the read loop finishes or the channel reports it closed,
        // whichever happens first.
        canal.Closed += _ => fim.TrySetResult();
        // Handlers run fire-and-forget, so several messages can be handled concurrently.
        // `TratarAsync` catches and logs its own exceptions.
        canal.MessageReceived += envelope => _ = sessao.TratarAsync(canal, envelope, ct);
        canal.BulkReceived += payload => sessao.TratarBulk(payload);
        await Task.WhenAny(canal.RunAsync(ct), fim.Task);

        // Releases any pending pair request, unregisters the device if it was registered, and
        // fails the transfers this connection owned.
        sessao.Encerrar();
        Log?.Invoke($"{de} desconectou");
    }

    /// <summary>
    /// Uma conexão <c>role="screen"</c>: confere o hello, autoriza pelo par
    /// confiável ou pelo convite e entrega o fluxo ao motor de screen.
    /// </summary>
    private async Task AtenderScreenAsync(
        Stream fluxo, byte[] fingerprint, ConnectionOrigin origem,
        string de, Envelope hello, ReadOnlyMemory<byte> sobra, CancellationToken ct)
    {
        // Logs the refusal, raises `ConnectionRejected` and writes a `session.error` replying to
        // the hello. The connection then closes when the caller disposes it.
        async Task Recusa(string codigo, string motivo)
        {
            Log?.Invoke($"  canal screen de {de} recusado: {codigo} — {motivo}");
            ConnectionRejected?.Invoke(de, "canal screen: " + motivo);
            await EscreverAsync(fluxo, Envelope.Error(codigo, motivo, false, hello.Id), ct);
        }

        // An explicitly null `screenToken` counts as malformed, while a missing one is allowed.
        // Versions are read only when `deviceId` is present and the token is not explicitly null.
        var deviceId = hello.Field("deviceId");
        var tokenNulo = hello.Has("screenToken") && hello.Field("screenToken") is null;
        var versoes = deviceId is null || tokenNulo ? null : hello.Integers("versions");
        if (versoes is null)
        {
            await Recusa("malformed", "hello ilegível");
            return;
        }
        // Both the envelope version and the advertised `versions` list must include 1.
        if (hello.Version != 1 || !versoes.Contains(1L))
        {
            await Recusa("unsupported_version", "nenhuma versão em comum");
            return;
        }

        var confiado = _confianca.Find(fingerprint);
        // The policy decides using the trusted-store entry, screen hosting, the offered token and
        // the origin. It may spend an invite token for this device through the callback.
        var decisao = ScreenChannelPolicy.Authorize(
            deviceId!, fingerprint,
            confiado, HostsScreen,
            hello.Field("screenToken"), origem,
            (token, quem) => _convitesScreen.Consume(token, quem));
        if (decisao is ScreenChannelDecision.Refuse refuse)
        {
            await Recusa(refuse.Code, refuse.Message);
            return;
        }
        var autorizacao = ((ScreenChannelDecision.Accept)decisao).Authorization;
        var motor = _screen!;
        // The screen offer is built from the trusted-store entry, which the code expects an
        // accepted decision to come with.
        var aceito = confiado!;

        // A loopback origin is reported as USB with its remote port; a network origin is reported
        // as Wi-Fi with no port.
        var oferta = new ScreenChannelOffer(
            aceito,
            origem is ConnectionOrigin.Loopback ? ScreenTransportKind.Usb : ScreenTransportKind.Wifi,
            (origem as ConnectionOrigin.Loopback)?.RemotePort,
            autorizacao,
            hello.Strings("capabilities") ?? []);
        // The ack advertises only `ScreenChannelCapabilities` and always says `trusted`, since
        // authorization has already passed at this point.
        await EscreverAsync(fluxo, AckDe(hello, confiavel: true, ScreenChannelCapabilities), ct);

        Log?.Invoke($"  canal screen aceito de {aceito.DeviceId} ({autorizacao}, {oferta.Transport})");
        try
        {
            // The screen engine owns the stream until this call returns. Cancellation during
            // shutdown is swallowed without a log; any other error is logged.
            await motor.AcceptAsync(oferta, fluxo, sobra, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception erro)
        {
            Log?.Invoke($"  sessão screen de {aceito.DeviceId} terminou com erro: {erro.Message}");
        }
        Log?.Invoke($"  canal screen de {aceito.DeviceId} fechou");
    }

    /// <summary>
    /// Writes exactly one control frame straight to the stream, for the screen path where no
    /// `ControlChannel` exists. The flush pushes the frame out before the caller can close the
    /// connection.
    /// </summary>
    private static async Task EscreverAsync(Stream fluxo, Envelope envelope, CancellationToken ct)
    {
        await fluxo.WriteAsync(Framing.Encode(FrameType.Control, envelope.ToBytes()), ct);
        await fluxo.FlushAsync(ct);
    }

    /// <summary>Todo o resto do hello que o computador tem a dizer de si.</summary>
    private Envelope AckDe(Envelope hello, bool confiavel, IReadOnlyList<string>? capacidades = null)
        => Envelope.Create("session.hello_ack", new
        {
            version = 1,
            sessionId = Guid.NewGuid().ToString(),
            deviceId = _identidade.DeviceId,
            displayName = _ajustes.DisplayName,
            platform = "windows",
            appVersion = AppVersion,
            capabilities = capacidades ?? Capabilities,
            trusted = confiavel,
        }, hello.Id);

    /// <summary>
    /// Checks, in order: that this side hosts screen, that the device has a registered session with
    /// a channel, and that the peer advertised `screen.client`. Each failed check throws a
    /// `ScreenInviteException` carrying its own reason.
    /// </summary>
    public async Task<Obvevo.Core.Screen.Protocol.ScreenInvitePayload> SendScreenInviteAsync(
        string deviceId, Obvevo.Core.Screen.Protocol.ScreenMode mode,
        CancellationToken ct = default)
    {
        // Falha honesta antes da rede: sem um backend que sirva a tela, o
        // convite levaria o aparelho a ligar para um listener fantasma.
        if (!HostsScreen)
            throw new ScreenInviteException(ScreenInviteFailure.NotScreenHost, deviceId);
        if (!_sessoes.TryGetValue(deviceId, out var sessao) || sessao.Canal is not { } canal)
            throw new ScreenInviteException(ScreenInviteFailure.NoSession, deviceId);
        if (!sessao.Capacidades.Contains("screen.client"))
            throw new ScreenInviteException(ScreenInviteFailure.PeerNotScreenClient, deviceId);

        // The invite is recorded in the token store before it is sent, so a screen connection that
        // arrives quickly can already consume it. The returned payload's `ScreenId` is what
        // `RevokeScreenInvite` takes.
        var convite = _convitesScreen.Issue(deviceId, mode);
        await canal.SendAsync(Envelope.CreateJson("screen.invite", convite.ToJson(), null), ct);
        Log?.Invoke($"screen.invite {convite.ScreenId} para {deviceId}");
        return convite;
    }

    /// <summary>Revoga o convite ainda pendente.</summary>
    public bool RevokeScreenInvite(Guid screenId)
        => _convitesScreen.Revoke(screenId, null);

    /// <summary>
    /// Isso que o outro lado anunciou na sessão — a entrega usa para só
    /// escolher o que ele de fato sabe ler.
    /// </summary>
    public IReadOnlySet<string> PeerCapabilities(string deviceId)
        => _sessoes.TryGetValue(deviceId, out var sessao) ? sessao.Capacidades : new HashSet<string>();

    /// <summary>
    /// Sobe em cima de um canal já autenticado por mTLS numa conexão de saída.
    /// </summary>
    public Task<string> AdotarAsync(ConnectedPeer par, PeerEndpoint onde, Action<string>? aoAbrir, CancellationToken ct)
        => AdotarFluxoAsync(par.Stream, par.Fingerprint, onde, aoAbrir, ct);

    /// <summary>
    /// A conexão já chegou autenticada: manda o <c>session.hello</c>, espera o
    /// <c>session.hello_ack</c> e atende a sessão até ela cair.
    /// </summary>
    internal async Task<string> AdotarFluxoAsync(Stream fluxo, byte[] fingerprint, PeerEndpoint onde, Action<string>? aoAbrir, CancellationToken ct)
    {
        // Only peers already in the trust store may be adopted; anything else throws before a
        // single byte is sent.
        var conhecido = _confianca.Find(fingerprint)
            ?? throw new TransferException("conexão de saída para um par não pareado");

        // An outgoing session is trusted from the start. It also receives a download delegate, so
        // offers it accepts open a separate bulk connection back to the peer's endpoint.
        var sessao = new Sessao(this, fingerprint, confiavel: true,
            baixar: transferencia => BaixarAsync(onde, fingerprint, transferencia, ct));
        // The stored name stands in until the `hello_ack` brings the peer's own name.
        sessao.Identificar(conhecido.DisplayName);
        // The default leftover means no first frame is waiting: every message is read from the
        // stream itself.
        using var canal = new ControlChannel(fluxo, default);

        var fim = new TaskCompletionSource();
        var ack = new TaskCompletionSource<Envelope>();
        // On close, both waits complete; the ack wait is faulted with the close error, so a drop
        // before the ack fails the handshake immediately.
        canal.Closed += erro => { fim.TrySetResult(); ack.TrySetException(erro); };
        canal.MessageReceived += envelope =>
        {
            // The ack is taken here and never reaches the session dispatcher. Every other message
            // goes to the session as usual.
            if (envelope.Type == "session.hello_ack")
            {
                ack.TrySetResult(envelope);
                return;
            }
            _ = sessao.TratarAsync(canal, envelope, ct);
        };
        canal.BulkReceived += payload => sessao.TratarBulk(payload);

        // The read loop starts before the hello is sent, so an ack that comes back quickly cannot
        // be missed.
        var leitura = canal.RunAsync(ct);
        await canal.SendAsync(Envelope.Create("session.hello", new
        {
            versions = new[] { 1 },
            role = "control",
            deviceId = _identidade.DeviceId,
            displayName = _ajustes.DisplayName,
            platform = "windows",
            appVersion = AppVersion,
            capabilities = CapabilitiesDaSessaoCom(conhecido.Platform),
        }, null), ct);

        // Allows 10 seconds for the ack. If `ct` is cancelled, the delay task completes first and
        // the same "no reply" exception is thrown.
        var prazo = Task.Delay(TimeSpan.FromSeconds(10), ct);
        if (await Task.WhenAny(ack.Task, prazo) == prazo)
            throw new TransferException("o par não respondeu ao hello");
        // Returns the ack, or rethrows the close error when the channel dropped first.
        var resposta = await ack.Task;

        // The device id always comes from the certificate. A different declared id is only logged.
        var deviceId = Obvevo.Core.Protocol.DeviceId.FromFingerprint(fingerprint);
        var declarado = resposta.Field("deviceId");
        if (declarado is not null && declarado != deviceId)
            Log?.Invoke($"hello_ack declara {declarado}, mas o certificado é de {deviceId} — vale o certificado");

        var nome = resposta.Field("displayName");
        // Name precedence is the accepted declared name, then the raw declared name, then the name
        // in the trust store.
        sessao.Identificar(NomeDoPar.Aceito(nome) ?? nome ?? conhecido.DisplayName);
        sessao.Capacidades = new HashSet<string>(resposta.Strings("capabilities") ?? []);
        sessao.Canal = canal;
        sessao.Onde = onde;

        // Only an explicit `trusted=false` takes this branch; a missing flag counts as trusted. In
        // this branch the session keeps running but is never registered, so the `Send*` methods
        // find nothing for this device.
        if (resposta.Flag("trusted") == false)
        {
            Log?.Invoke($"ligação com {conhecido.DisplayName} de pé, mas ELE NÃO NOS CONHECE — é preciso parear de novo ({deviceId})");
        }
        else
        {
            Log?.Invoke($"ligação com {conhecido.DisplayName} de pé ({deviceId})");
            GravarNomeDoPar(fingerprint, nome, deviceId, "hello_ack");
            // Registering makes the device reachable by the send methods and raises
            // `PeersChanged`. `aoAbrir` then receives the id, and the first edge color goes out.
            sessao.Registrar(deviceId);
            aoAbrir?.Invoke(deviceId);
            await EmpurrarCorAsync(sessao, ct, abrindo: true);
        }

        try
        {
            // Waits until the connection drops. Cleanup then runs, and the method returns the
            // certificate-derived device id.
            await Task.WhenAny(leitura, fim.Task);
        }
        finally
        {
            sessao.Encerrar();
            Log?.Invoke($"ligação com {conhecido.DisplayName} caiu");
        }
        return deviceId;
    }

    /// <summary>Os aparelhos com sessão de controle registrada.</summary>
    public IReadOnlyList<(string DeviceId, string Nome)> ConnectedPeers =>
        [.. _sessoes.Select(p => (p.Key, p.Value.Nome))];

    /// <summary>
    /// Persists a declared name only when `NomeDoPar.Aceito` accepts it. A rejected name leaves the
    /// stored one, and disk or permission errors are logged rather than thrown. When `Renomear`
    /// returns null, neither the log line nor `PeerRenamed` follows.
    /// </summary>
    private void GravarNomeDoPar(byte[] fingerprint, string? declarado, string deviceId, string deOnde)
    {
        var nome = NomeDoPar.Aceito(declarado);
        if (nome is null)
        {
            if (declarado is not null)
                Log?.Invoke($"  o nome do {deOnde} de {deviceId} não serve (aparado, de 1 a 64 unidades UTF-16): fica o guardado");
            return;
        }

        TrustedPeer? renomeado;
        try
        {
            renomeado = _confianca.Renomear(fingerprint, nome);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log?.Invoke($"  o nome do {deOnde} de {deviceId} não foi gravado: {e.Message}");
            return;
        }
        if (renomeado is null)
            return;

        Log?.Invoke($"  {deviceId} agora se chama {nome} (pelo {deOnde}, no trust store)");
        PeerRenamed?.Invoke(deviceId, nome);
    }

    /// <summary>
    /// Closes the control channel of every registered session, working from a snapshot. Each
    /// connection's wait then ends and its own cleanup unregisters it. The return value counts the
    /// snapshot, including any session without a channel.
    /// </summary>
    public int DerrubarSessoes()
    {
        var alvos = _sessoes.Values.ToList();
        foreach (var sessao in alvos)
            sessao.Canal?.Close();

        Log?.Invoke($"reconexão: {alvos.Count} sessão(ões) de controle fechada(s)");
        return alvos.Count;
    }

    /// <summary>
    /// Receives trusted messages from registered sessions that no built-in case handled.
    /// </summary>
    public event Action<string, Envelope>? MessageReceived;

    /// <summary>
    /// Returns false when no registered session or channel exists. Otherwise it starts the send and
    /// returns true without awaiting it, so true does not mean the message was delivered.
    /// </summary>
    public bool Send(string deviceId, string type, object payload)
    {
        if (!_sessoes.TryGetValue(deviceId, out var sessao) || sessao.Canal is not { } canal)
            return false;
        _ = canal.SendAsync(Envelope.Create(type, payload, null), _parar.Token);
        return true;
    }

    /// <summary>
    /// Atravessa a sessão já confiável e pareada. Sem sessão viva com o par,
    /// ou sem a capacidade anunciada, devolve <c>false</c>.
    /// </summary>
    public async Task<bool> SendDragAsync(string deviceId, DragMessage mensagem, CancellationToken ct = default)
    {
        // `drag.edge` messages are frequent, so refusing or failing to send them is not logged.
        var borda = mensagem is DragEdge;
        if (!_sessoes.TryGetValue(deviceId, out var sessao) || sessao.Canal is not { } canal) return false;
        // The peer must advertise plain `drag` or computer-to-computer drag.
        if (!sessao.Capacidades.Contains("drag") && !DragProtocol.ArrastaComComputador(sessao.Capacidades))
        {
            if (!borda)
                Log?.Invoke($"{mensagem.Type} não sai para {sessao.Nome}: o aparelho não anuncia drag nem drag.computer");
            return false;
        }
        // When the message belongs to a screen side, the sides derived from the peer's
        // capabilities must include it; otherwise nothing is sent.
        if (DragSides.De(mensagem) is { } lado
            && !DragSides.DoPar(sessao.Capacidades).Contains(lado))
        {
            if (!borda)
                Log?.Invoke($"{mensagem.Type} não sai para {sessao.Nome}: o aparelho não anuncia drag.edges");
            return false;
        }
        try
        {
            // Uses the caller's token when it can be cancelled, and the server's stop token
            // otherwise.
            await canal.SendAsync(mensagem.ParaEnvelope(null), ct.CanBeCanceled ? ct : _parar.Token);
            return true;
        }
        catch (Exception e)
        {
            if (!borda)
                Log?.Invoke($"{mensagem.Type} para {sessao.Nome} não saiu: {e.GetType().Name}: {e.Message}");
            return false;
        }
    }

    /// <summary>
    /// Only peers that do computer-to-computer drag receive an arrangement. The edge colors are
    /// stripped unless both this side and the peer handle them.
    /// </summary>
    public async Task<bool> SendArrangeAsync(string deviceId, DragArrange espelho, CancellationToken ct = default)
    {
        if (!_sessoes.TryGetValue(deviceId, out var sessao) || sessao.Canal is not { } canal) return false;
        if (!DragProtocol.ArrastaComComputador(sessao.Capacidades))
        {
            Log?.Invoke($"{espelho.Type} não sai para {sessao.Nome}: o aparelho não anuncia drag.computer");
            return false;
        }
        var saida = HandlesDragColor && DragProtocol.EspelhaCorDaBorda(sessao.Capacidades) ? espelho : espelho.SemCor();
        try
        {
            await canal.SendAsync(saida.ParaEnvelope(), ct.CanBeCanceled ? ct : _parar.Token);
            Log?.Invoke($"{saida.Type} para {sessao.Nome}: {saida.Resumo()}");
            return true;
        }
        catch (Exception e)
        {
            Log?.Invoke($"{saida.Type} para {sessao.Nome} não saiu: {e.GetType().Name}: {e.Message}");
            return false;
        }
    }

    /// <summary>
    /// A cor da borda de cada par. Só o que mudou chega ao aparelho.
    /// </summary>
    public async Task DefinirCoresDoArrastoAsync(IReadOnlyDictionary<string, CorDaBorda> cores, CancellationToken ct = default)
    {
        // Copies the input, so later changes by the caller have no effect. It then pushes to each
        // session in turn, and each push sends only a color that differs from the last one sent.
        _coresDoArrasto = new Dictionary<string, CorDaBorda>(cores, StringComparer.Ordinal);
        foreach (var sessao in _sessoes.Values.Distinct().ToList())
            await EmpurrarCorAsync(sessao, ct);
    }

    /// <summary>
    /// Um aparelho sempre tem uma cor da borda, mesmo sem mando nenhum: o
    /// padrão (branco) vai uma vez, à abertura da sessão. Depois disso só o
    /// que mudar chega ao aparelho.
    /// </summary>
    private async Task EmpurrarCorAsync(Sessao sessao, CancellationToken ct, bool abrindo = false)
    {
        // Does nothing unless: colors are handled, the session is registered with a channel, it is
        // still the current session for its device, and the peer accepts edge colors.
        if (!HandlesDragColor || sessao.DeviceId is not { } deviceId || sessao.Canal is not { } canal) return;
        if (!_sessoes.TryGetValue(deviceId, out var atual) || !ReferenceEquals(atual, sessao)) return;
        if (!DragProtocol.RecebeCorDaBorda(sessao.Capacidades)) return;

        var token = ct.CanBeCanceled ? ct : _parar.Token;
        try
        {
            // One push per session at a time, so the compare-then-send on `CorEnviada` cannot
            // interleave with another push.
            await sessao.VezDaCor.WaitAsync(token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        try
        {
            // Colors stay blocked until the opening push unblocks them. A push that opens a
            // session with no entry in the map sends White; a later call that also resolves to
            // White is then skipped as unchanged.
            if (abrindo)
                sessao.CorLiberada = true;
            if (!sessao.CorLiberada) return;
            var cor = _coresDoArrasto.GetValueOrDefault(deviceId, CorDaBorda.White);
            if (sessao.CorEnviada == cor) return;
            await canal.SendAsync(new DragColor(cor).ParaEnvelope(), token);
            // Recorded only after a successful send, so a failed color is retried on the next
            // call.
            sessao.CorEnviada = cor;
            Log?.Invoke($"drag.color para {sessao.Nome}: {CoresDaBorda.ParaFio(cor)}");
        }
        catch (Exception e)
        {
            Log?.Invoke($"drag.color para {sessao.Nome} não saiu: {e.GetType().Name}: {e.Message}");
        }
        finally
        {
            sessao.VezDaCor.Release();
        }
    }

    /// <summary>
    /// Manda um texto para o aparelho por esta sessão, no controle — sem
    /// pergunta na ponta que recebe.
    /// </summary>
    public async Task<bool> SendClipboardAsync(string deviceId, string texto, CancellationToken ct = default)
    {
        // A plain push, neither manual nor sensitive. Nothing waits for an ack, and the result
        // only says whether the push was sent.
        if (!_sessoes.TryGetValue(deviceId, out var sessao) || sessao.Canal is not { } canal) return false;
        var (mandado, _) = await EnviarPushAsync(sessao, canal, Guid.NewGuid().ToString(), texto, false, false, ct);
        return mandado;
    }

    /// <summary>
    /// Texto mandado à mão pelo usuário. Com o aparelho novo, espera a
    /// confirmação dele: quem mandou quer saber da entrega.
    /// </summary>
    public async Task<ResultadoDoAvulso> SendClipboardManualAsync(
        string deviceId, string texto, bool sensitive, CancellationToken ct = default)
    {
        // A sensitive text needs a peer advertising `clipboard.manual`. The ack wait is registered
        // before sending, so a fast ack finds it. Peers without that capability get
        // `SemConfirmacao` with reason `old_peer`. `Cortado` reports whether the text was cut to
        // fit, and the wait entry is always removed at the end.
        if (!_sessoes.TryGetValue(deviceId, out var sessao) || sessao.Canal is not { } canal)
            return new ResultadoDoAvulso(DesfechoDoAvulso.NaoSaiu, "not_connected");
        var aceita = sessao.Capacidades.Contains("clipboard.manual");
        if (sensitive && !aceita)
            return new ResultadoDoAvulso(DesfechoDoAvulso.Recusado, "sensitive_needs_update");
        var id = Guid.NewGuid().ToString();
        var espera = aceita ? EsperarAck(deviceId, id) : null;
        try
        {
            var (saiu, cortado) = await EnviarPushAsync(sessao, canal, id, texto, true, sensitive, ct);
            if (!saiu)
                return new ResultadoDoAvulso(DesfechoDoAvulso.NaoSaiu, "send_failed");
            var resultado = espera is null
                ? new ResultadoDoAvulso(DesfechoDoAvulso.SemConfirmacao, "old_peer")
                : DoAck(await AguardarAckAsync(espera.Task, EnvioAvulso.PrazoDoTexto, ct));
            return resultado with { Cortado = cortado };
        }
        finally
        {
            _acksEsperados.TryRemove(id, out _);
        }
    }

    /// <summary>
    /// Sends the image as a one-file transfer with purpose `clipboard`, using the clipboard id as
    /// the transfer id; the receiver acks with that transfer id. The ack and the transfer race each
    /// other. If the ack wins, it decides the result; a `declined` transfer means refused; any
    /// other error means not sent. A successful transfer still waits up to the image deadline for
    /// the ack.
    /// </summary>
    public async Task<ResultadoDoAvulso> SendClipboardImageAsync(string deviceId, string caminho, CancellationToken ct = default)
    {
        if (!_sessoes.TryGetValue(deviceId, out var sessao) || sessao.Canal is null)
            return new ResultadoDoAvulso(DesfechoDoAvulso.NaoSaiu, "not_connected");
        if (!sessao.Capacidades.Contains("clipboard.image"))
            return new ResultadoDoAvulso(DesfechoDoAvulso.Recusado, "needs_update");
        var id = Guid.NewGuid().ToString();
        var espera = EsperarAck(deviceId, id);
        try
        {
            var envio = EnviarArquivosAsync(deviceId, [caminho], "clipboard", id, null, ct);
            if (await Task.WhenAny(espera.Task, envio) == espera.Task)
                return DoAck(await espera.Task);
            var erro = await envio;
            if (erro is not null)
                return erro == "declined"
                    ? new ResultadoDoAvulso(DesfechoDoAvulso.Recusado, erro)
                    : new ResultadoDoAvulso(DesfechoDoAvulso.NaoSaiu, erro);
            return DoAck(await AguardarAckAsync(espera.Task, EnvioAvulso.PrazoDaImagem, ct));
        }
        finally
        {
            _acksEsperados.TryRemove(id, out _);
        }
    }

    /// <summary>
    /// Continuations run asynchronously, so completing the wait from the channel callback does not
    /// run the waiting sender inline on the reading thread.
    /// </summary>
    private TaskCompletionSource<ClipboardAck> EsperarAck(string deviceId, string clipboardId)
    {
        var espera = new TaskCompletionSource<ClipboardAck>(TaskCreationOptions.RunContinuationsAsynchronously);
        _acksEsperados[clipboardId] = (deviceId, espera);
        return espera;
    }

    /// <summary>
    /// Returns null when the deadline passes. A cancelled `ct` ends the delay early, which also
    /// gives null.
    /// </summary>
    private static async Task<ClipboardAck?> AguardarAckAsync(Task<ClipboardAck> ack, TimeSpan prazo, CancellationToken ct)
    {
        var vencido = Task.Delay(prazo, ct);
        return await Task.WhenAny(ack, vencido) == ack ? await ack : null;
    }

    /// <summary>
    /// Maps the ack to a result: null means a timeout without confirmation, `Ok` means delivered,
    /// and anything else is a refusal carrying the peer's reason, or `failed` when it gave none.
    /// </summary>
    private static ResultadoDoAvulso DoAck(ClipboardAck? ack) => ack switch
    {
        null => new ResultadoDoAvulso(DesfechoDoAvulso.SemConfirmacao, "timeout"),
        { Ok: true } => new ResultadoDoAvulso(DesfechoDoAvulso.Entregue),
        _ => new ResultadoDoAvulso(DesfechoDoAvulso.Recusado, ack.Reason ?? "failed"),
    };

    /// <summary>
    /// The reason is dropped on success and defaults to `failed` on failure. The ack replies to the
    /// original envelope's id, and a send failure is logged, never thrown.
    /// </summary>
    private async Task ResponderAckAsync(ControlChannel canal, Envelope origem, string clipboardId, bool ok, string? motivo, string nome)
    {
        var ack = new ClipboardAck(clipboardId, ok, ok ? null : motivo ?? "failed");
        try
        {
            await canal.SendAsync(Envelope.Create("clipboard.ack", ack.ParaFio(), origem.Id), _parar.Token);
            Log?.Invoke($"  clipboard.ack para {nome}: {(ok ? "entregue" : ack.Reason)}");
        }
        catch (Exception e)
        {
            Log?.Invoke($"  clipboard.ack para {nome} não saiu: {e.GetType().Name}: {e.Message}");
        }
    }

    /// <summary>
    /// Fits the text to `ClipboardText.MaxBytes` before sending. The second flag reports that cut
    /// even when the send fails.
    /// </summary>
    private async Task<(bool Mandado, bool Cortado)> EnviarPushAsync(
        Sessao sessao, ControlChannel canal, string id, string texto, bool manual, bool sensitive, CancellationToken ct)
    {
        var (fio, truncado) = ClipboardText.FormaDoFio(texto, ClipboardText.MaxBytes);
        var push = new ClipboardPush(id, fio, truncado, manual, sensitive);
        try
        {
            await canal.SendAsync(Envelope.Create("clipboard.push", push.ParaFio(), null), ct.CanBeCanceled ? ct : _parar.Token);
            return (true, truncado);
        }
        catch (Exception e)
        {
            Log?.Invoke($"clipboard.push para {sessao.Nome} não saiu: {e.GetType().Name}: {e.Message}");
            return (false, truncado);
        }
    }

    public Task<string?> SendFilesAsync(string deviceId, IReadOnlyList<string> caminhos, CancellationToken ct = default)
        => EnviarArquivosAsync(deviceId, caminhos, null, null, null, ct);

    /// <summary>
    /// Purpose `drag` is set only when a drag id is given; without one, this behaves like the plain
    /// overload.
    /// </summary>
    public Task<string?> SendFilesAsync(string deviceId, IReadOnlyList<string> caminhos, string? dragId, CancellationToken ct = default)
        => EnviarArquivosAsync(deviceId, caminhos, dragId == null ? null : "drag", null, dragId, ct);

    /// <summary>
    /// Returns null on success, or a reason string: `not_connected`, `no_files`, the peer's decline
    /// reason, or an exception message. `OutgoingStarted` and `OutgoingFinished` are raised for
    /// every attempt that gets past the file inspection.
    /// </summary>
    private async Task<string?> EnviarArquivosAsync(
        string deviceId, IReadOnlyList<string> caminhos, string? purpose, string? transferId, string? dragId, CancellationToken ct)
    {
        if (!_sessoes.TryGetValue(deviceId, out var sessao) || sessao.Canal is null)
            return "not_connected";
        var arquivos = OutgoingTransfer.Inspecionar(caminhos);
        if (arquivos.Count == 0)
            return "no_files";

        var envio = new OutgoingTransfer(arquivos, deviceId, purpose, transferId, dragId);
        var controle = sessao.Canal;
        // For example, one file is titled by its name, and three files become `3 arquivos`.
        var titulo = arquivos.Count == 1 ? arquivos[0].Name : $"{arquivos.Count} arquivos";
        OutgoingStarted?.Invoke(envio.TransferId, sessao.Nome, titulo, envio.TotalBytes, arquivos.Count);
        Log?.Invoke($"enviando {titulo} ({envio.TotalBytes} bytes) para {sessao.Nome}{(purpose == null ? "" : ", purpose " + purpose)}");

        ControlChannel? bulk = null;
        ConnectedPeer? socketBulk = null;
        try
        {
            var oferta = Envelope.Create("transfer.offer", envio.OfferPayload(), null);
            // Waits up to two minutes for the user on the other side. A `transfer.response` counts
            // if it replies to the offer, or if it arrives with no reply id at all.
            var resposta = await EsperarRespostaAsync(controle, oferta, Decisao, ct, "transfer.response");
            if (resposta.Flag("accept") != true)
            {
                var motivo = resposta.Field("reason") ?? "declined";
                Log?.Invoke("  recusado: " + motivo);
                OutgoingFinished?.Invoke(envio.TransferId, motivo);
                return motivo;
            }
            // An accept without a bulk token throws, and the catch below reports it as a failed
            // send.
            envio.BulkToken = resposta.Field("bulkToken") ?? throw new TransferException("aceite sem bulkToken");

            // `Onde` is set only on sessions this side dialed, so this side dials the upload
            // channel itself. Otherwise the peer must connect with the token, which `HelloAsync`
            // matches through `_saindo`.
            if (sessao.Onde is { } onde)
            {
                Log?.Invoke($"  aceito — discando o canal de bytes em {onde.Host}:{onde.Port}");
                (socketBulk, bulk) = await SubirAsync(onde, sessao.Fingerprint, envio, ct);
            }
            else
            {
                Log?.Invoke("  aceito — esperando o aparelho abrir o canal de bytes");
                bulk = await EsperarCanalDoParAsync(envio, controle, ct);
            }

            // Files go one at a time in offer order. Each is followed on the same bulk channel by
            // `transfer.complete`, carrying its index and the hash `SendFileAsync` returned.
            for (var i = 0; i < envio.Files.Count; i++)
            {
                var sha256 = await envio.SendFileAsync(i,
                    (quadro, token) => bulk!.SendBulkAsync(quadro, token),
                    enviados => OutgoingProgress?.Invoke(envio.TransferId, enviados),
                    ct);
                await bulk.SendAsync(Envelope.Create("transfer.complete", new { transferId = envio.TransferId, fileIndex = i, sha256 }, null), ct);
                Log?.Invoke("  enviado " + envio.Files[i].Name);
            }
            // A channel this side dialed is disposed in the finally block, so this pause keeps it
            // open for half a second after the last `transfer.complete`.
            await Task.Delay(TimeSpan.FromMilliseconds(500), ct);
            OutgoingFinished?.Invoke(envio.TransferId, null);
            return null;
        }
        catch (Exception e)
        {
            Log?.Invoke($"  envio falhou: {e.GetType().Name}: {e.Message}");
            OutgoingFinished?.Invoke(envio.TransferId, e.Message);
            return e.Message;
        }
        finally
        {
            // Only a bulk channel this side dialed is disposed here. A channel the peer opened
            // belongs to that connection's own handler, which disposes it when the connection
            // ends.
            if (envio.BulkToken != null)
                _saindo.TryRemove(envio.BulkToken, out _);
            socketBulk?.Dispose();
            if (socketBulk != null)
                bulk?.Dispose();
        }
    }

    /// <summary>
    /// Subscribes before sending, so a quick reply is not missed, and always unsubscribes. The
    /// channel's other subscribers, such as the session dispatcher, still see the reply.
    /// </summary>
    private static async Task<Envelope> EsperarRespostaAsync(
        ControlChannel canal, Envelope pedido, TimeSpan prazo, CancellationToken ct, string? tambemPorTipo = null)
    {
        var espera = new TaskCompletionSource<Envelope>(TaskCreationOptions.RunContinuationsAsynchronously);
        void AoReceber(Envelope recebido)
        {
            if (recebido.ReplyTo == pedido.Id || recebido.ReplyTo == null && recebido.Type == tambemPorTipo)
                espera.TrySetResult(recebido);
        }

        canal.MessageReceived += AoReceber;
        try
        {
            await canal.SendAsync(pedido, ct);
            var vencido = Task.Delay(prazo, ct);
            if (await Task.WhenAny(espera.Task, vencido) == vencido)
                throw new TimeoutException(AparelhoNaoRespondeu);
            return await espera.Task;
        }
        finally
        {
            canal.MessageReceived -= AoReceber;
        }
    }

    /// <summary>
    /// Dials the peer's endpoint, pinned to its fingerprint, starts the read loop, sends a bulk
    /// upload hello with the token and waits 10 seconds for a reply. Any failure disposes the
    /// connection; on success the caller owns both the connection and the channel.
    /// </summary>
    private async Task<(ConnectedPeer Par, ControlChannel Canal)> SubirAsync(
        PeerEndpoint onde, byte[] fingerprint, OutgoingTransfer envio, CancellationToken ct)
    {
        var par = await MutualTls.ConnectAsync(_identidade, onde.Host, onde.Port, fingerprint, ct);
        try
        {
            var canal = new ControlChannel(par.Stream, default);
            canal.Closed += erro => Log?.Invoke("  canal de subida caiu: " + erro.Message);
            _ = canal.RunAsync(ct);
            var hello = Envelope.Create("session.hello", new
            {
                versions = new[] { 1 },
                role = "bulk",
                direction = "upload",
                bulkToken = envio.BulkToken,
                deviceId = _identidade.DeviceId,
                displayName = _ajustes.DisplayName,
                platform = "windows",
                appVersion = AppVersion,
                capabilities = ClientCapabilities,
            }, null);
            // Any reply linked to the hello counts, except a session.error, which fails the dial.
            var respostaHello = await EsperarRespostaAsync(canal, hello, TimeSpan.FromSeconds(10), ct);
            if (respostaHello.Type == "session.error")
                throw new TransferException($"o aparelho recusou o canal de bytes: {respostaHello.Field("code")} — {respostaHello.Field("message")}");
            Log?.Invoke("  canal de subida aberto para " + envio.TransferId);
            return (par, canal);
        }
        catch
        {
            par.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Parks the transfer in `_saindo` until the peer connects with the matching bulk token,
    /// completing the wait from `HelloAsync`. It gives up after 30 seconds, and the caller's
    /// finally block removes the entry.
    /// </summary>
    private async Task<ControlChannel> EsperarCanalDoParAsync(OutgoingTransfer envio, ControlChannel controle, CancellationToken ct)
    {
        var chegada = new TaskCompletionSource<ControlChannel>(TaskCreationOptions.RunContinuationsAsynchronously);
        _saindo[envio.BulkToken!] = new EnvioPendente(envio, controle, chegada);
        var vencido = Task.Delay(TimeSpan.FromSeconds(30), ct);
        if (await Task.WhenAny(chegada.Task, vencido) == vencido)
            throw new TimeoutException("o aparelho aceitou e não abriu o canal de bytes");
        return await chegada.Task;
    }

    /// <summary>
    /// Download side for offers accepted on an outgoing session. A separate `Sessao` is bound to
    /// the transfer before dialing, so every bulk frame goes straight to `Write`. When the
    /// connection ends, cleanup either fails the transfer with the recorded cause or checks whether
    /// bytes are missing.
    /// </summary>
    private async Task BaixarAsync(PeerEndpoint onde, byte[] fingerprint, IncomingTransfer transferencia, CancellationToken ct)
    {
        var id = transferencia.Offer.TransferId;
        var sessao = new Sessao(this, fingerprint, confiavel: true);
        sessao.Identificar(transferencia.Offer.PeerName);
        sessao.LigarBulk(transferencia);
        // Shared with the message callback. `??=` keeps the first cause recorded, whether it was a
        // refusal by the peer or an exception.
        Exception? semCanal = null;
        try
        {
            using var par = await MutualTls.ConnectAsync(_identidade, onde.Host, onde.Port, fingerprint, ct);
            using var canal = new ControlChannel(par.Stream, default);
            var fim = new TaskCompletionSource();
            sessao.LigarCanalBulk(canal);
            canal.Closed += _ => fim.TrySetResult();
            canal.BulkReceived += payload => sessao.TratarBulk(payload);
            canal.MessageReceived += envelope =>
            {
                if (envelope.Type == "session.error")
                {
                    Log?.Invoke($"  canal de descida recusado: {envelope.Field("code")} — {envelope.Field("message")}");
                    semCanal ??= new IOException($"o remetente recusou o canal de bytes: {envelope.Field("code")} — {envelope.Field("message")}");
                    fim.TrySetResult();
                    return;
                }
                // Other messages on the download channel, such as `transfer.complete`, go to this
                // trusted session's normal dispatcher.
                _ = sessao.TratarAsync(canal, envelope, ct);
            };
            var leitura = canal.RunAsync(ct);
            // The read loop is already running when the hello goes out, so an early
            // `session.error` is caught.
            await canal.SendAsync(Envelope.Create("session.hello", new
            {
                versions = new[] { 1 },
                role = "bulk",
                direction = "download",
                bulkToken = transferencia.BulkToken,
                deviceId = _identidade.DeviceId,
                displayName = _ajustes.DisplayName,
                platform = "windows",
                appVersion = AppVersion,
                capabilities = ClientCapabilities,
            }, null), ct);
            Log?.Invoke("  canal de descida aberto para " + id);
            await Task.WhenAny(leitura, fim.Task);
            Log?.Invoke($"  canal de descida de {id} fechou");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception e)
        {
            Log?.Invoke($"  canal de descida de {id} falhou: {e.Message}");
            semCanal ??= e;
        }
        finally
        {
            sessao.Encerrar(semCanal);
        }
    }

    private static string AppVersion => VersaoDoApp.Atual;

    /// <summary>
    /// Base64url de exatamente 32 bytes, como a impressão digital e a prova
    /// do pareamento; qualquer outra coisa vale <c>null</c>.
    /// </summary>
    private static byte[]? Decodificar(string? base64url)
    {
        if (string.IsNullOrEmpty(base64url))
            return null;
        try
        {
            // Base64url without padding: 43 characters decode to 32 bytes and are returned, while
            // any other decoded length returns null. So does a string that does not decode at all.
            var bytes = Base64Url.DecodeFromChars(base64url);
            return bytes.Length == 32 ? bytes : null;
        }
        catch (FormatException)
        {
            return null;
        }
    }

    public void Dispose()
    {
        // Cancels first, so the accept loops see cancellation when `Stop` makes their pending
        // accept throw, and they exit quietly. Sessions already open are not closed here.
        _parar.Cancel();
        _escuta?.Stop();
        lock (_travaLoopback)
        {
            _escutaLoopback?.Stop();
            _escutaLoopback = null;
        }
        _parar.Dispose();
    }

    /// <summary>
    /// How long an outgoing offer waits for the other side's user to decide.
    /// </summary>
    private static readonly TimeSpan Decisao = TimeSpan.FromMinutes(2);

    /// <summary>
    /// An accepted outgoing transfer waiting for the peer to open its bulk connection, together
    /// with the control channel that offered it and the wait that `HelloAsync` completes.
    /// </summary>
    private sealed record EnvioPendente(
        OutgoingTransfer Transferencia,
        ControlChannel Controle,
        TaskCompletionSource<ControlChannel> Bulk);

    /// <summary>
    /// Per-connection state and message dispatch. `confiavel` is a captured primary-constructor
    /// parameter that the pairing handlers set to true, which opens the trusted message set for the
    /// rest of the connection. `baixar` exists only on sessions this side dialed.
    /// </summary>
    private sealed class Sessao(
        ControlServer dono,
        byte[] fingerprint,
        bool confiavel,
        Func<IncomingTransfer, Task>? baixar = null)
    {
        /// <summary>
        /// The incoming transfer this connection feeds, when it is a bulk channel. Once it is
        /// cleared, further frames are dropped.
        /// </summary>
        private IncomingTransfer? _bulk;
        private ControlChannel? _canalBulk;
        /// <summary>
        /// Ids of transfers accepted through this session, so that closing it fails them. It is
        /// locked because accept callbacks can come from other threads.
        /// </summary>
        private readonly HashSet<string> _minhas = new();
        private string _nome = "aparelho";
        /// <summary>
        /// Set when the bulk transfer is detached by a failure, so frames still in flight are
        /// dropped without a log line each.
        /// </summary>
        private bool _bulkEncerrado;
        /// <summary>
        /// True while this session holds the server-wide `_pedidoAberto` flag; only the holder may
        /// clear it.
        /// </summary>
        private volatile bool _pedidoMeu;

        /// <summary>
        /// Replaced as a whole on hello or ack, never modified, so readers on other threads always
        /// see one complete set.
        /// </summary>
        public IReadOnlySet<string> Capacidades { get; set; } = new HashSet<string>();
        /// <summary>
        /// Null until the first color push succeeds, so the first comparison never skips a push.
        /// </summary>
        public CorDaBorda? CorEnviada { get; set; }
        public SemaphoreSlim VezDaCor { get; } = new(1, 1);
        public bool CorLiberada { get; set; }
        /// <summary>
        /// Set on a control hello, on a bulk hello that answers one of this side's uploads, or by
        /// `AdotarFluxoAsync`.
        /// </summary>
        public ControlChannel? Canal { get; set; }
        /// <summary>
        /// Set only by `Registrar`. Most handlers ignore messages while it is null.
        /// </summary>
        public string? DeviceId { get; private set; }
        public string Nome => _nome;
        public PeerEndpoint? Onde { get; set; }
        public byte[] Fingerprint => fingerprint;

        /// <summary>
        /// Overwrites any earlier session for the same device. `Encerrar` removes the entry only
        /// when it still points to this instance.
        /// </summary>
        public void Registrar(string deviceId)
        {
            DeviceId = deviceId;
            dono._sessoes[deviceId] = this;
            dono.PeersChanged?.Invoke();
        }

        /// <summary>
        /// After pairing on an incoming connection, the device is registered only when the peer is
        /// a phone, a control hello has already set the channel, and it is not yet registered.
        /// </summary>
        private void RegistrarDepoisDoPareamento(TrustedPeer par)
        {
            if (Canal is null || DeviceId is not null || !EhCelular(par.Platform))
                return;
            Registrar(par.DeviceId);
            _ = dono.EmpurrarCorAsync(this, CancellationToken.None, abrindo: true);
        }

        public void Identificar(string nome) => _nome = nome;

        public void LigarBulk(IncomingTransfer transferencia) => _bulk = transferencia;

        public void LigarCanalBulk(ControlChannel canal) => _canalBulk = canal;

        /// <summary>
        /// Pairing and hello messages are handled whatever the trust. The larger set requires
        /// trust, and unhandled trusted messages from registered sessions go to `MessageReceived`.
        /// Every exception is caught and logged, since callers never await this.
        /// </summary>
        public async Task TratarAsync(ControlChannel canal, Envelope envelope, CancellationToken ct)
        {
            // `drag.edge` is not logged, as it is sent very frequently.
            if (envelope.Type != "drag.edge")
                dono.Log?.Invoke($"  <- {envelope.Type}");
            try
            {
                switch (envelope.Type)
                {
                    case "session.hello":
                        await HelloAsync(canal, envelope, ct);
                        return;
                    case "pair.request":
                        await PareamentoAsync(canal, envelope, ct);
                        return;
                    case "pair.invite":
                        await ConviteAsync(canal, envelope, ct);
                        return;
                    // Acks are consumed by `AdotarFluxoAsync` on outgoing connections and need
                    // nothing here.
                    case "session.hello_ack":
                        return;
                }

                if (confiavel)
                {
                    switch (envelope.Type)
                    {
                        case "screen.invite_response":
                        case "screen.cable_hint":
                            await ScreenControleAsync(canal, envelope, ct);
                            return;
                        case "transfer.offer":
                            await OfertaAsync(canal, envelope, ct);
                            return;
                        case "transfer.complete":
                            // On a control channel, which has no bulk transfer, completion runs on
                            // the thread pool. On a bulk channel it runs synchronously in the
                            // channel callback, in sequence with the bulk frames from the same
                            // channel.
                            if (_bulk is null)
                                _ = Task.Run(() => Concluir(envelope), ct);
                            else
                                Concluir(envelope);
                            return;
                        case "transfer.cancel":
                            Cancelar(envelope);
                            return;
                        // Progress reports from the sender carry nothing this side acts upon.
                        case "transfer.progress":
                            return;
                        case "session.rename":
                            Renomear(envelope);
                            return;
                        case "clipboard.push":
                        case "clipboard.response":
                            ClipboardRecebido(canal, envelope);
                            return;
                        case "clipboard.request":
                            await ClipboardPedidoAsync(canal, envelope, ct);
                            return;
                        case "clipboard.ack":
                            ClipboardAckRecebido(envelope);
                            return;
                        case "drag.start":
                        case "drag.edge":
                        case "drag.launch":
                        case "drag.cancel":
                        case "drag.refuse":
                            ArrastoRecebido(canal, envelope);
                            return;
                        case "drag.arrange":
                            EspelhoRecebido(envelope);
                            return;
                        case "drag.color":
                            dono.Log?.Invoke($"  {envelope.Type} de {_nome} ignorado: o PC não recebe cor de borda");
                            return;
                        case "notification.mirror":
                        case "notification.removed":
                            // When notification mirroring is off, the `break` lets these messages
                            // fall through to `MessageReceived`.
                            if (dono.HandlesNotificationMirror)
                            {
                                NotificacaoRecebida(envelope);
                                return;
                            }
                            break;
                    }

                    // Only registered sessions forward unhandled messages; otherwise the message
                    // falls through to the log below.
                    if (DeviceId is { } deviceId)
                    {
                        dono.MessageReceived?.Invoke(deviceId, envelope);
                        return;
                    }
                }

                // Stray `drag.edge` messages from unregistered or untrusted sessions are dropped
                // without a log line.
                if (envelope.Type == "drag.edge")
                    return;
                dono.Log?.Invoke(confiavel
                    ? $"  {envelope.Type} ignorado (sem tratador)"
                    : $"  {envelope.Type} recusado: ainda não pareado (confiavel={confiavel})");
            }
            catch (Exception e)
            {
                dono.Log?.Invoke($"  falha em {envelope.Type}: {e.Message}");
            }
        }

        /// <summary>
        /// A declared device id must match the certificate, or the connection is closed with an
        /// error. A screen hello arriving after the first frame is refused, because only a first
        /// frame can switch a connection to screen. The missing role defaults to `control`.
        /// </summary>
        private async Task HelloAsync(ControlChannel canal, Envelope envelope, CancellationToken ct)
        {
            var papel = envelope.Field("role") ?? "control";
            if (!ScreenChannelPolicy.DeclaredDeviceIdMatches(envelope.Field("deviceId"), fingerprint))
            {
                await FecharComErroAsync(canal, envelope, "unauthorized", "deviceId não confere com o certificado", ct);
                return;
            }
            if (papel == "screen")
            {
                await FecharComErroAsync(canal, envelope, "unsupported_type", "o canal screen precisa de uma conexão própria", ct);
                return;
            }

            var declarado = envelope.Field("displayName");
            // The name falls back to the raw declared name, then to `aparelho`.
            _nome = NomeDoPar.Aceito(declarado) ?? declarado ?? "aparelho";

            // A bulk token is first checked against this side's pending uploads, where the peer
            // opens the channel to receive, and then against accepted incoming transfers. An
            // unknown token gets a `session.error`, but the connection is left for the peer to
            // close.
            if (papel == "bulk")
            {
                var token = envelope.Field("bulkToken");
                if (token is not null && dono._saindo.TryGetValue(token, out var saindo))
                {
                    // For an upload, the session stays unregistered. The ack is sent before the
                    // channel is handed to `EnviarArquivosAsync`, so the peer sees its reply
                    // before any file bytes.
                    Canal = canal;
                    await canal.SendAsync(dono.AckDe(envelope, true), ct);
                    dono.Log?.Invoke($"  canal bulk de subida aberto por {_nome}");
                    saindo.Bulk.TrySetResult(canal);
                    return;
                }
                if (token is null || !dono._liberadas.TryGetValue(token, out var transferencia))
                {
                    dono.Log?.Invoke("  canal bulk sem token válido — recusado");
                    await canal.SendAsync(Envelope.Create("session.error", new { code = "unauthorized", message = "bulkToken desconhecido" }, envelope.Id), ct);
                    return;
                }
                // From here on, this connection's bulk frames are written into that transfer; the
                // ack below confirms the binding.
                _bulk = transferencia;
                _canalBulk = canal;
                dono.Log?.Invoke($"  canal bulk de {_nome} ligado a {transferencia.Offer.TransferId}");
            }
            else
            {
                // Capabilities are recorded for every control hello. Only a trusted peer has its
                // name saved and is registered; an untrusted one gets `trusted=false` in the ack
                // and can still pair on this connection.
                dono.Log?.Invoke($"  hello de {_nome} — {envelope.Field("platform")}");
                Canal = canal;
                Capacidades = new HashSet<string>(envelope.Strings("capabilities") ?? []);
                if (confiavel)
                {
                    var deviceId = Obvevo.Core.Protocol.DeviceId.FromFingerprint(fingerprint);
                    dono.GravarNomeDoPar(fingerprint, declarado, deviceId, "hello");
                    Registrar(deviceId);
                }
            }

            await canal.SendAsync(dono.AckDe(envelope, confiavel), ct);
            // Only a trusted control session gets the opening edge color.
            if (papel == "control" && confiavel)
                await dono.EmpurrarCorAsync(this, ct, abrindo: true);
        }

        /// <summary>
        /// Requires rename support, a registered session and an accepted name. The session name
        /// changes even when the store write fails. An event is raised when the name changed or the
        /// store was updated. For example, the same name with the store returning null logs "the
        /// same" and stops.
        /// </summary>
        private void Renomear(Envelope envelope)
        {
            if (!dono.HandlesSessionRename)
            {
                dono.Log?.Invoke($"  {envelope.Type} de {_nome} ignorado: este processo não anuncia session.rename");
                return;
            }
            if (DeviceId is not { } deviceId)
            {
                dono.Log?.Invoke($"  {envelope.Type} antes do hello — ignorado");
                return;
            }
            var nome = SessionRename.NomeDe(envelope.Payload);
            if (nome is null)
            {
                dono.Log?.Invoke($"  {envelope.Type} de {_nome} ignorado: o nome não serve (aparado, de 1 a 64 unidades UTF-16)");
                return;
            }

            var mudou = nome != _nome;
            _nome = nome;
            TrustedPeer? gravado = null;
            try
            {
                gravado = dono._confianca.Renomear(fingerprint, nome);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                dono.Log?.Invoke($"  {envelope.Type} de {deviceId}: o nome novo não foi gravado: {e.Message}");
            }
            if (!mudou && gravado is null)
            {
                dono.Log?.Invoke($"  {envelope.Type} de {deviceId}: o nome é o mesmo");
                return;
            }

            var onde = gravado is not null
                ? "na sessão e no trust store"
                : dono._confianca.Find(fingerprint) is null
                    ? "só na sessão: o par não está mais pareado"
                    : "na sessão";
            dono.Log?.Invoke($"  {deviceId} agora se chama {nome} ({onde})");
            dono.PeerRenamed?.Invoke(deviceId, nome);
        }

        /// <summary>
        /// Replies with the error to the offending envelope, then closes the channel even when that
        /// reply fails.
        /// </summary>
        private async Task FecharComErroAsync(ControlChannel canal, Envelope envelope, string codigo, string motivo, CancellationToken ct)
        {
            dono.Log?.Invoke($"  {envelope.Type} de {_nome} recusado: {codigo} — {motivo}");
            try
            {
                await canal.SendAsync(Envelope.Error(codigo, motivo, false, envelope.Id), ct);
            }
            finally
            {
                canal.Close();
            }
        }

        /// <summary>
        /// A declined invite response revokes the invite, scoped to this device, when its screen id
        /// parses. A cable hint is parsed only to validate it. Strict parse failures get a
        /// `malformed` error reply.
        /// </summary>
        private async Task ScreenControleAsync(ControlChannel canal, Envelope envelope, CancellationToken ct)
        {
            if (DeviceId is not { } deviceId)
            {
                dono.Log?.Invoke($"  {envelope.Type} antes do hello — ignorado");
                return;
            }
            try
            {
                if (envelope.Type == "screen.invite_response")
                {
                    var resposta = Obvevo.Core.Screen.Protocol.ScreenInviteResponsePayload.FromJson(envelope.PayloadElement());
                    if (!resposta.Accepted && Guid.TryParse(resposta.ScreenId, out var screenId))
                        dono._convitesScreen.Revoke(screenId, deviceId);
                    dono.ScreenInviteResponded?.Invoke(deviceId, resposta);
                    return;
                }
                Obvevo.Core.Screen.Protocol.ScreenCableHintPayload.FromJson(envelope.PayloadElement());
                dono.ScreenCableHintReceived?.Invoke(deviceId);
            }
            catch (Obvevo.Core.Screen.Protocol.StrictJsonException e)
            {
                dono.Log?.Invoke($"  {envelope.Type} ilegível: {e.Message}");
                await canal.SendAsync(Envelope.Error("malformed", $"{envelope.Type} ilegível", false, envelope.Id), ct);
            }
        }

        /// <summary>
        /// Handles both pushes and responses to this side's requests. A response without text is
        /// logged with its reason. Only a manual push carrying a clipboard id gets a responder,
        /// which sends `clipboard.ack`; without a handler, that ack reports `failed`.
        /// </summary>
        private void ClipboardRecebido(ControlChannel canal, Envelope envelope)
        {
            if (DeviceId is not { } deviceId)
            {
                dono.Log?.Invoke($"  {envelope.Type} antes do hello — ignorado");
                return;
            }
            var push = ClipboardPush.Ler(envelope.Payload);
            if (push is null)
            {
                dono.Log?.Invoke(envelope.Type == "clipboard.response"
                    ? $"  clipboard.response de {_nome} sem texto: {envelope.Field("reason") ?? "?"}"
                    : $"  clipboard.push de {_nome} sem texto — ignorado");
                return;
            }

            var manual = envelope.Type == "clipboard.push" && push.Manual;
            Action<bool, string?>? responder = manual && push.ClipboardId is { } id
                ? (ok, motivo) => _ = dono.ResponderAckAsync(canal, envelope, id, ok, motivo, _nome)
                : null;

            var tratador = dono.ClipboardReceived;
            if (tratador is null)
            {
                dono.Log?.Invoke($"  {envelope.Type} de {_nome} ignorado (sem tratador de clipboard)");
                responder?.Invoke(false, "failed");
                return;
            }
            tratador(new ClipboardReceivedEvent(deviceId, _nome, push.Text, push.Truncated, manual, push.Sensitive)
            {
                Responder = responder,
            });
        }

        /// <summary>
        /// Completes a send waiting in `SendClipboardManualAsync` or `SendClipboardImageAsync`. The
        /// ack must match both the clipboard id and this device; the entry is removed before the
        /// wait is completed.
        /// </summary>
        private void ClipboardAckRecebido(Envelope envelope)
        {
            if (DeviceId is not { } deviceId)
            {
                dono.Log?.Invoke($"  {envelope.Type} antes do hello — ignorado");
                return;
            }
            var ack = ClipboardAck.Ler(envelope.Payload);
            if (ack is null)
            {
                dono.Log?.Invoke($"  clipboard.ack de {_nome} ilegível — ignorado");
                return;
            }
            if (!dono._acksEsperados.TryGetValue(ack.ClipboardId, out var esperado) || esperado.DeviceId != deviceId)
            {
                dono.Log?.Invoke($"  clipboard.ack de {_nome} sem envio esperando ({(ack.Ok ? "ok" : ack.Reason)})");
                return;
            }
            dono._acksEsperados.TryRemove(ack.ClipboardId, out _);
            dono.Log?.Invoke($"  clipboard.ack de {_nome}: {(ack.Ok ? "entregue" : ack.Reason)}");
            esperado.Espera.TrySetResult(ack);
        }

        /// <summary>
        /// A parsed message is delivered when edges are handled, when it has no side, or when its
        /// side is not horizontal. Anything else is dropped, and a `drag.start` that carries a drag
        /// id is answered with a `Failed` refusal so the sender does not keep waiting.
        /// </summary>
        private void ArrastoRecebido(ControlChannel canal, Envelope envelope)
        {
            var borda = envelope.Type == "drag.edge";
            if (DeviceId is not { } deviceId)
            {
                if (!borda)
                    dono.Log?.Invoke($"  {envelope.Type} antes do hello — ignorado");
                return;
            }
            var tratador = dono.DragReceived;
            if (tratador is null)
            {
                if (!borda)
                    dono.Log?.Invoke($"  {envelope.Type} de {_nome} ignorado (sem tratador de arrasto)");
                return;
            }

            var mensagem = DragMessage.Ler(envelope);
            if (mensagem is not null
                && (dono.HandlesDragEdges || DragSides.De(mensagem) is not { } lado || !DragSides.BordaHorizontal(lado)))
            {
                tratador(deviceId, mensagem);
                return;
            }

            if (!borda)
                dono.Log?.Invoke($"  {envelope.Type} de {_nome} fora do schema — ignorado");
            if (envelope.Type == "drag.start"
                && envelope.Payload is JsonObject payload
                && DragProtocol.DragIdDe(payload) is { } dragId)
                _ = ResponderRecusaAsync(canal, envelope, new DragRefuse(dragId, DragRefuseReason.Failed));
        }

        /// <summary>
        /// `bytes` measures the payload's JSON size for the log lines only. A removal needs a key;
        /// a mirror must parse, which requires a key and a `packageName`.
        /// </summary>
        private void NotificacaoRecebida(Envelope envelope)
        {
            if (DeviceId is not { } deviceId)
            {
                dono.Log?.Invoke($"  {envelope.Type} antes do hello — ignorado");
                return;
            }
            var bytes = envelope.Payload is { } payload ? Encoding.UTF8.GetByteCount(payload.ToJsonString()) : 0;
            if (envelope.Type == "notification.removed")
            {
                var key = NotificationMirror.KeyDoRemovido(envelope.Payload);
                if (key is null)
                {
                    dono.Log?.Invoke($"  {envelope.Type} de {_nome} ignorado: sem key ({bytes} bytes)");
                    return;
                }
                dono.NotificationRemoved?.Invoke(deviceId, key);
                return;
            }

            var notificacao = NotificationMirror.Ler(envelope.Payload);
            if (notificacao is null)
            {
                dono.Log?.Invoke($"  {envelope.Type} de {_nome} ignorado: fora do esquema, key e packageName são obrigatórios ({bytes} bytes)");
                return;
            }
            dono.Log?.Invoke($"  {envelope.Type} de {_nome}: {bytes} bytes{(notificacao.Truncated ? ", cortada na origem" : "")}");
            dono.NotificationMirrored?.Invoke(deviceId, _nome, notificacao);
        }

        /// <summary>
        /// Needs computer-to-computer drag and a subscriber. Colors pass through only when both
        /// sides handle them; otherwise the arrangement is delivered without them.
        /// </summary>
        private void EspelhoRecebido(Envelope envelope)
        {
            if (DeviceId is not { } deviceId)
            {
                dono.Log?.Invoke($"  {envelope.Type} antes do hello — ignorado");
                return;
            }
            if (!dono.HandlesDragComputer || dono.ArrangeReceived is not { } tratador)
            {
                dono.Log?.Invoke($"  {envelope.Type} de {_nome} ignorado (sem arrasto entre computadores)");
                return;
            }
            var espelho = DragArrange.Ler(envelope.Payload);
            if (espelho is null)
            {
                dono.Log?.Invoke($"  {envelope.Type} de {_nome} fora do schema — ignorado");
                return;
            }
            var comCor = dono.HandlesDragColor && DragProtocol.EspelhaCorDaBorda(Capacidades);
            tratador(deviceId, comCor ? espelho : espelho.SemCor());
        }

        /// <summary>
        /// Replies to the original envelope's id, and only logs when the send fails.
        /// </summary>
        private async Task ResponderRecusaAsync(ControlChannel canal, Envelope origem, DragRefuse recusa)
        {
            try
            {
                await canal.SendAsync(recusa.ParaEnvelope(origem.Id), dono._parar.Token);
                dono.Log?.Invoke($"  drag.refuse para {_nome}: {DragRefuseReasons.ParaFio(recusa.Reason)}");
            }
            catch (Exception e)
            {
                dono.Log?.Invoke($"  drag.refuse para {_nome} não saiu: {e.Message}");
            }
        }

        /// <summary>
        /// The reply always carries the request's clipboard id, the text (cut to the maximum size)
        /// or null, the truncation flag and a reason. Without a subscriber, the reply is
        /// `unavailable`. Otherwise the subscriber gets two callbacks, one to send text and one to
        /// refuse with a reason.
        /// </summary>
        private async Task ClipboardPedidoAsync(ControlChannel canal, Envelope envelope, CancellationToken ct)
        {
            if (DeviceId is not { } deviceId)
            {
                dono.Log?.Invoke($"  {envelope.Type} antes do hello — ignorado");
                return;
            }
            var id = envelope.Field("clipboardId");
            if (id is null)
            {
                dono.Log?.Invoke($"  clipboard.request de {_nome} sem clipboardId — ignorado");
                return;
            }

            async Task ResponderPedidoAsync(string? texto, string? motivo)
            {
                string? cortado = null;
                var truncado = false;
                if (texto is not null)
                    (cortado, truncado) = ClipboardText.FormaDoFio(texto, ClipboardText.MaxBytes);
                var payload = new JsonObject
                {
                    ["clipboardId"] = id,
                    ["text"] = cortado,
                    ["truncated"] = truncado,
                    ["reason"] = motivo,
                };
                try
                {
                    await canal.SendAsync(new Envelope { Type = "clipboard.response", ReplyTo = envelope.Id, Payload = payload }, ct);
                    dono.Log?.Invoke(cortado is not null
                        ? $"  clipboard.request de {_nome} respondido: {Encoding.UTF8.GetByteCount(cortado)} bytes{(truncado ? " (cortado)" : "")}"
                        : $"  clipboard.request de {_nome} respondido: {motivo}");
                }
                catch (Exception e)
                {
                    dono.Log?.Invoke($"  clipboard.response para {_nome} não saiu: {e.Message}");
                }
            }

            var tratador = dono.ClipboardRequested;
            if (tratador is null)
            {
                await ResponderPedidoAsync(null, "unavailable");
                return;
            }
            tratador(new PendingClipboardRequest(deviceId, _nome,
                texto => _ = ResponderPedidoAsync(texto, null),
                motivo => _ = ResponderPedidoAsync(null, motivo)));
        }

        /// <summary>
        /// QR pairing needs an open, unexpired invitation. The declared fingerprint and the proof
        /// must each decode to 32 bytes, the fingerprint must equal the certificate's, the declared
        /// device id must match, and the proof must verify against the invite token and both
        /// fingerprints. Every failure except a closed window is reported as `invalid_proof`.
        /// </summary>
        private async Task PareamentoAsync(ControlChannel canal, Envelope envelope, CancellationToken ct)
        {
            async Task RecusarAsync(string motivo)
            {
                dono.Log?.Invoke($"  pareamento recusado: {motivo}");
                await canal.SendAsync(Envelope.Create("pair.result", new { ok = false, reason = motivo }, envelope.Id), ct);
            }

            dono.Log?.Invoke($"  pair.request de {_nome}");
            var convite = dono.Invitation;
            if (convite is null || convite.IsExpired(null))
            {
                await RecusarAsync("window_closed");
                return;
            }
            var declarada = Decodificar(envelope.Field("fingerprint"));
            var prova = Decodificar(envelope.Field("proof"));
            if (declarada is null || prova is null)
            {
                await RecusarAsync("invalid_proof");
                return;
            }
            if (!declarada.AsSpan().SequenceEqual(fingerprint)
                || !ScreenChannelPolicy.DeclaredDeviceIdMatches(envelope.Field("deviceId"), fingerprint))
            {
                await RecusarAsync("invalid_proof");
                return;
            }
            if (!PairingProof.Verify(prova, convite.Token, dono._identidade.Fingerprint, fingerprint))
            {
                await RecusarAsync("invalid_proof");
                return;
            }

            var peer = new TrustedPeer(
                Obvevo.Core.Protocol.DeviceId.FromFingerprint(fingerprint),
                Convert.ToHexStringLower(fingerprint),
                NomeDoPar.DoPareamento(_nome, "aparelho"),
                envelope.Field("platform") ?? "unknown",
                DateTimeOffset.UtcNow,
                null,
                null);
            // The peer is stored before the result is sent, so the trust store already knows it
            // when the peer's next connection arrives.
            dono._confianca.Add(peer);
            // Clearing the invitation makes each QR invitation good for exactly one pairing.
            dono.Invitation = null;
            // From here on, this connection's messages go through the trusted handlers.
            confiavel = true;
            await canal.SendAsync(Envelope.Create("pair.result", new
            {
                ok = true,
                deviceId = dono._identidade.DeviceId,
                displayName = dono._ajustes.DisplayName,
                platform = "windows",
                appVersion = AppVersion,
                capabilities = dono.Capabilities,
            }, envelope.Id), ct);
            RegistrarDepoisDoPareamento(peer);
            dono.Log?.Invoke($"*** pareado com {peer.DeviceId} ***");
            dono.Paired?.Invoke(new PairedEvent(peer));
        }

        /// <summary>
        /// Pairing without a QR code, started by another computer. Identity is checked as in QR
        /// pairing, but no proof is required; the user confirms instead, comparing a code computed
        /// from both fingerprints. Only one such request can wait at a time.
        /// </summary>
        private async Task ConviteAsync(ControlChannel canal, Envelope envelope, CancellationToken ct)
        {
            async Task RecusarAsync(string motivo)
            {
                dono.Log?.Invoke($"  convite recusado: {motivo}");
                await canal.SendAsync(Envelope.Create("pair.result", new { ok = false, reason = motivo }, envelope.Id), ct);
            }

            async Task AceitarConviteAsync()
            {
                var peer = new TrustedPeer(
                    Obvevo.Core.Protocol.DeviceId.FromFingerprint(fingerprint),
                    Convert.ToHexStringLower(fingerprint),
                    _nome,
                    envelope.Field("platform") ?? "unknown",
                    DateTimeOffset.UtcNow,
                    null,
                    null);
                dono._confianca.Add(peer);
                confiavel = true;
                SoltarPedido();
                await canal.SendAsync(Envelope.Create("pair.result", new
                {
                    ok = true,
                    deviceId = dono._identidade.DeviceId,
                    displayName = dono._ajustes.DisplayName,
                    platform = "windows",
                    appVersion = AppVersion,
                    capabilities = dono.Capabilities,
                }, envelope.Id), ct);
                RegistrarDepoisDoPareamento(peer);
                dono.Log?.Invoke($"*** pareado com {peer.DeviceId} (sem QR) ***");
                dono.Paired?.Invoke(new PairedEvent(peer));
            }

            _nome = NomeDoPar.DoPareamento(envelope.Field("displayName"), "computador");
            dono.Log?.Invoke($"  pair.invite de {_nome}");
            var declarada = Decodificar(envelope.Field("fingerprint"));
            if (declarada is null)
            {
                await RecusarAsync("invalid_proof");
                return;
            }
            if (!declarada.AsSpan().SequenceEqual(fingerprint)
                || !ScreenChannelPolicy.DeclaredDeviceIdMatches(envelope.Field("deviceId"), fingerprint))
            {
                await RecusarAsync("invalid_proof");
                return;
            }
            // When another invite is already waiting for the user, this one is refused with
            // `rejected_by_user`.
            if (dono._pedidoAberto)
            {
                await RecusarAsync("rejected_by_user");
                return;
            }

            var codigo = PairingCode.Compute(dono._identidade.Fingerprint, fingerprint);
            var assinante = dono.PairRequested;
            if (assinante == null)
            {
                await RecusarAsync("rejected_by_user");
                return;
            }
            // The flag is set before the event is raised, so a second invite arriving meanwhile is
            // refused. Accept, reject or session end releases it.
            dono._pedidoAberto = true;
            _pedidoMeu = true;
            assinante(new PendingPairRequest(
                Obvevo.Core.Protocol.DeviceId.FromFingerprint(fingerprint),
                _nome,
                envelope.Field("platform") ?? "unknown",
                Convert.ToHexStringLower(fingerprint),
                codigo,
                () => _ = AceitarConviteAsync(),
                () =>
                {
                    SoltarPedido();
                    _ = RecusarAsync("rejected_by_user");
                }));
        }

        /// <summary>
        /// Validation order: a transfer id, at least one named file, the file-count limit, then
        /// free space. The total is the declared `totalBytes`; when missing, it is the sum of the
        /// file sizes, so files of 100 and 250 bytes give 350.
        /// </summary>
        private async Task OfertaAsync(ControlChannel canal, Envelope envelope, CancellationToken ct)
        {
            var id = envelope.Field("transferId");
            if (id is null)
            {
                dono.Log?.Invoke("  transfer.offer sem transferId");
                return;
            }
            var arquivos = LerArquivos(envelope);
            if (arquivos.Count == 0)
            {
                await ResponderAsync(canal, envelope, id, false, "unsupported", null, ct);
                return;
            }
            if (arquivos.Count > Transfer.MaxFilesPerTransfer)
            {
                await ResponderAsync(canal, envelope, id, false, "too_many_files", null, ct);
                return;
            }

            var total = envelope.Number("totalBytes") ?? arquivos.Sum(a => a.Size);
            var purpose = TransferPurposes.Ler(envelope.Payload?["purpose"]);
            var dragId = DragProtocol.LerDragId(envelope.Payload?["dragId"]);
            // A session not yet registered falls back to the certificate-derived device id.
            var remetente = DeviceId ?? Obvevo.Core.Protocol.DeviceId.FromFingerprint(fingerprint);
            var oferta = new TransferOffer(id, _nome, arquivos, total, purpose, remetente, dragId);
            dono.Log?.Invoke($"  transfer.offer de {_nome}: {arquivos.Count} arquivo(s), {total} bytes{(purpose == null ? "" : ", purpose " + purpose)}{(dragId == null ? "" : ", com dragId")}");

            if (purpose == "clipboard")
                _ = dono.ResponderAckAsync(canal, envelope, id, false, "unsupported_content", _nome);

            if (!TemEspaco(total))
            {
                await ResponderAsync(canal, envelope, id, false, "no_space", null, ct);
                return;
            }

            var transferencia = new IncomingTransfer(oferta, dono._ajustes.DownloadsPath)
            {
                Log = texto => dono.Log?.Invoke(texto),
                EndPatience = dono.PacienciaNoFim,
                AoFecharParcial = dono.AoFecharParcial,
            };

            // The transfer is entered in every map before the response is sent, so the bulk hello
            // carrying the token, which can arrive right after, finds it. On outgoing sessions,
            // `baixar` then dials the download channel.
            async Task AceitarOfertaAsync()
            {
                lock (_minhas)
                    _minhas.Add(id);
                dono._emCurso[id] = transferencia;
                dono._remetentes[id] = canal;
                dono._liberadas[transferencia.BulkToken] = transferencia;
                await ResponderAsync(canal, envelope, id, true, null, transferencia.BulkToken, ct);
                dono.Log?.Invoke($"  aceita — bulkToken emitido para {id}");
                _ = baixar?.Invoke(transferencia);
            }

            // Disposes the transfer, which was never registered in any map, and tells the sender
            // the reason.
            async Task RecusarOfertaAsync(string motivo)
            {
                transferencia.Dispose();
                await ResponderAsync(canal, envelope, id, false, motivo, null, ct);
                dono.Log?.Invoke($"  recusada: {motivo}");
            }

            // A drag offer with a drag id always goes to `OfferReceived` while drag is handled.
            // Auto-accept also requires `IsEntitled`; without it, the offer falls back to the
            // question.
            var arrasto = purpose == "drag" && dragId != null && dono.HandlesDrag;
            if (dono._ajustes.AutoAccept && !arrasto)
            {
                if (dono.IsEntitled())
                {
                    dono.OfferAutoAccepted?.Invoke(oferta);
                    await AceitarOfertaAsync();
                    return;
                }
                dono.Log?.Invoke("  aceite automático sem licença — a oferta vai para a pergunta");
            }
            dono.OfferReceived?.Invoke(new PendingOffer(oferta,
                () => _ = AceitarOfertaAsync(),
                motivo => _ = RecusarOfertaAsync(motivo)));
        }

        /// <summary>
        /// An accept carries an empty `resumeFrom` map and the bulk token; a refusal carries only
        /// the reason.
        /// </summary>
        private static async Task ResponderAsync(
            ControlChannel canal, Envelope envelope, string transferId, bool aceitar, string? motivo, string? bulkToken, CancellationToken ct)
        {
            object payload = aceitar
                ? new { accept = true, transferId, resumeFrom = new Dictionary<string, long>(), bulkToken }
                : new { accept = false, transferId, reason = motivo };
            await canal.SendAsync(Envelope.Create("transfer.response", payload, envelope.Id), ct);
        }

        /// <summary>
        /// Entries without a name, or with an empty one, are skipped, and a missing size counts as
        /// 0. A value of the wrong JSON type makes `GetValue` throw, which `TratarAsync` catches
        /// and logs.
        /// </summary>
        private static List<OfferedFile> LerArquivos(Envelope envelope)
        {
            var arquivos = new List<OfferedFile>();
            if (envelope.Payload?["files"] is not JsonArray lista)
                return arquivos;
            foreach (var item in lista)
            {
                var nome = item?["name"]?.GetValue<string>();
                if (string.IsNullOrEmpty(nome))
                    continue;
                arquivos.Add(new OfferedFile(
                    nome,
                    item?["size"]?.GetValue<long>() ?? 0,
                    item?["mimeType"]?.GetValue<string>(),
                    item?["sha256"]?.GetValue<string>()));
            }
            return arquivos;
        }

        /// <summary>
        /// Each chunk is decoded and written. Progress is reported under the first file's name with
        /// the running byte count. A returned receipt goes to `Registrar`, and any exception fails
        /// the transfer with `io_error`.
        /// </summary>
        public void TratarBulk(byte[] payload)
        {
            var transferencia = _bulk;
            if (transferencia is null)
            {
                if (!_bulkEncerrado)
                    dono.Log?.Invoke("  frame bulk num canal que não é bulk — descartado");
                return;
            }
            try
            {
                var recibo = transferencia.Write(Obvevo.Core.Protocol.Transfer.DecodeBulkChunk(payload));
                var oferta = transferencia.Offer;
                dono.TransferProgress?.Invoke(new TransferProgressEvent(
                    oferta.TransferId, oferta.PeerName, transferencia.BytesReceived, oferta.TotalBytes, oferta.Files[0].Name));
                if (recibo is not null)
                    Registrar(transferencia, recibo);
            }
            catch (Exception e)
            {
                Falhar(transferencia, "bulk", e, "io_error");
            }
        }

        /// <summary>
        /// A missing `fileIndex` counts as 0. A null receipt is only logged as the complete
        /// arriving ahead of the bytes.
        /// </summary>
        private void Concluir(Envelope envelope)
        {
            var id = envelope.Field("transferId");
            if (id is null || !dono._emCurso.TryGetValue(id, out var transferencia))
            {
                dono.Log?.Invoke($"  transfer.complete de {id ?? "(sem id)"} sem transferência em curso");
                return;
            }
            var indice = (int)envelope.Number("fileIndex").GetValueOrDefault();
            try
            {
                var recibo = transferencia.Complete(indice, envelope.Field("sha256"));
                if (recibo is null)
                {
                    var arquivo = transferencia.Offer.Files.ElementAtOrDefault(indice);
                    dono.Log?.Invoke($"  transfer.complete[{indice}] chegou antes dos bytes: {transferencia.Recebidos(indice)} de {arquivo?.Size ?? -1L}");
                    return;
                }
                Registrar(transferencia, recibo);
            }
            catch (Exception e)
            {
                Falhar(transferencia, $"transfer.complete[{indice}]", e, "io_error");
            }
        }

        /// <summary>
        /// A checksum mismatch fails the whole transfer. Otherwise, `TakeFinalReceipts` returns
        /// null until it has the final set. Once it does, `TransferFinished` fires and the transfer
        /// is discarded.
        /// </summary>
        private void Registrar(IncomingTransfer transferencia, FileReceipt recibo)
        {
            var id = transferencia.Offer.TransferId;
            dono.Log?.Invoke(recibo.Outcome == FileOutcome.ChecksumMismatch
                ? $"  {recibo.SavedAs}: HASH NÃO CONFERE — descartado"
                : $"  {recibo.SavedAs}: {recibo.Bytes} bytes, {recibo.Outcome}");
            if (recibo.Outcome == FileOutcome.ChecksumMismatch)
            {
                Falhar(transferencia, $"conferência de {recibo.SavedAs}",
                    new TransferException($"o hash de {recibo.SavedAs} não confere"), "checksum_mismatch");
                return;
            }
            var recibos = transferencia.TakeFinalReceipts();
            if (recibos is null)
                return;
            dono.TransferFinished?.Invoke(new TransferFinishedEvent(id, transferencia.Offer.PeerName, recibos));
            Descartar(transferencia);
        }

        /// <summary>
        /// Detaches the bulk transfer when this session feeds it. For a transfer no longer live, it
        /// only disposes and tells the bulk sender it is closed. For a live one, it discards it,
        /// reports the mapped cause, and warns the sender through control and bulk with a detail
        /// capped at 512 characters.
        /// </summary>
        private void Falhar(IncomingTransfer transferencia, string onde, Exception erro, string motivo = "io_error")
        {
            var id = transferencia.Offer.TransferId;
            var emCurso = dono._emCurso.ContainsKey(id);
            dono._remetentes.TryGetValue(id, out var remetente);
            ControlChannel? canalBulk = null;
            if (ReferenceEquals(_bulk, transferencia))
            {
                _bulk = null;
                _bulkEncerrado = true;
                canalBulk = _canalBulk;
            }
            if (!emCurso)
            {
                dono.Log?.Invoke($"  {onde} de {id} depois do fim: {erro.Message}");
                transferencia.Dispose();
                if (canalBulk is not null)
                    _ = RecusarBytesAsync(canalBulk, id, null);
                return;
            }

            dono.Log?.Invoke($"  {onde} de {id} FALHOU: {erro.GetType().Name}: {erro.Message}");
            Descartar(transferencia);
            var causa = erro is FileEndException fimFalhou ? CausaDoFim(fimFalhou.Failure) : null;
            dono.TransferFailed?.Invoke(id, causa ?? motivo);
            var detalhe = causa is null ? erro.Message : $"{causa}: {erro.Message}";
            // For example, a 600-character message keeps its first 512 characters.
            if (detalhe.Length > 512)
                detalhe = detalhe[..512];
            _ = AvisarRemetenteAsync(remetente, canalBulk, id, motivo, detalhe);
        }

        /// <summary>
        /// The control notice may take at most 5 seconds. The bulk notice follows either way, so a
        /// slow control channel cannot keep the bulk channel open.
        /// </summary>
        private async Task AvisarRemetenteAsync(ControlChannel? controle, ControlChannel? bulk, string id, string motivo, string detalhe)
        {
            if (controle is not null)
            {
                try
                {
                    await AvisarPeloControleAsync(controle, id, motivo, detalhe)
                        .WaitAsync(TimeSpan.FromSeconds(5), dono._parar.Token);
                }
                catch (Exception e)
                {
                    dono.Log?.Invoke($"  o aviso a {id} pelo controle não saiu a tempo: {e.Message}");
                }
            }
            if (bulk is not null)
                await RecusarBytesAsync(bulk, id, motivo);
        }

        /// <summary>
        /// A null reason means the transfer had already ended. The channel is closed even when the
        /// error cannot be sent.
        /// </summary>
        private async Task RecusarBytesAsync(ControlChannel canal, string id, string? motivo)
        {
            var mensagem = motivo ?? "esta transferência já foi encerrada";
            try
            {
                await canal.SendAsync(Envelope.Error("internal", mensagem, false, null), dono._parar.Token);
                dono.Log?.Invoke($"  session.error enviado pelo canal de bytes de {id}; fechando-o");
            }
            catch (Exception e)
            {
                dono.Log?.Invoke($"  não foi possível avisar pelo canal de bytes de {id}: {e.Message}");
            }
            finally
            {
                canal.Close();
            }
        }

        private async Task AvisarPeloControleAsync(ControlChannel canal, string id, string motivo, string detalhe)
        {
            try
            {
                await canal.SendAsync(Envelope.Create("transfer.cancel", new { transferId = id, reason = motivo, detail = detalhe }, null), dono._parar.Token);
                dono.Log?.Invoke($"  transfer.cancel ({motivo}) enviado ao remetente de {id}");
            }
            catch (Exception e)
            {
                dono.Log?.Invoke($"  não foi possível avisar o remetente de {id}: {e.Message}");
            }
        }

        /// <summary>
        /// An unknown or finished transfer id is ignored. A missing reason defaults to `user`.
        /// </summary>
        private void Cancelar(Envelope envelope)
        {
            var id = envelope.Field("transferId");
            if (id is null || !dono._emCurso.TryGetValue(id, out var transferencia))
                return;
            var motivo = envelope.Field("reason") ?? "user";
            dono.Log?.Invoke($"  {id} cancelada pelo remetente: {motivo}");
            Descartar(transferencia);
            dono.TransferFailed?.Invoke(id, motivo);
        }

        /// <summary>
        /// Removes the transfer from every map by bulk token and transfer id, and from this
        /// session's list, then disposes it. Each removal tolerates an entry that is already gone.
        /// </summary>
        private void Descartar(IncomingTransfer transferencia)
        {
            dono._liberadas.TryRemove(transferencia.BulkToken, out _);
            dono._emCurso.TryRemove(transferencia.Offer.TransferId, out _);
            dono._remetentes.TryRemove(transferencia.Offer.TransferId, out _);
            lock (_minhas)
                _minhas.Remove(transferencia.Offer.TransferId);
            transferencia.Dispose();
        }

        /// <summary>
        /// Only the session that set the server-wide flag may clear it, so a refused second invite
        /// cannot release the first one.
        /// </summary>
        private void SoltarPedido()
        {
            if (!_pedidoMeu) return;
            _pedidoMeu = false;
            dono._pedidoAberto = false;
        }

        /// <summary>
        /// Order matters: the pending pair request is released first, then the bulk transfer is
        /// failed or checked for missing bytes, then the device is unregistered, and finally every
        /// still-live transfer accepted here fails with `disconnected`.
        /// </summary>
        public void Encerrar(Exception? semCanal = null)
        {
            SoltarPedido();
            var transferencia = _bulk;
            _bulk = null;
            if (transferencia is not null)
            {
                if (semCanal is not null && dono._emCurso.ContainsKey(transferencia.Offer.TransferId))
                    Falhar(transferencia, "canal de descida", semCanal, "disconnected");
                else
                    BulkFechou(transferencia);
            }

            // Removal by key and value succeeds only when the map still points to this instance,
            // so a newer session for the same device survives.
            if (DeviceId is not null && dono._sessoes.TryRemove(new KeyValuePair<string, Sessao>(DeviceId, this)))
                dono.PeersChanged?.Invoke();

            // Ids are copied under the lock and processed outside it, since `Descartar` takes the
            // same lock again.
            string[] minhas;
            lock (_minhas)
                minhas = [.. _minhas];
            foreach (var id in minhas)
            {
                if (dono._emCurso.TryGetValue(id, out var emCurso))
                {
                    Descartar(emCurso);
                    dono.TransferFailed?.Invoke(id, "disconnected");
                }
            }
        }

        /// <summary>
        /// A bulk channel that closes while its transfer is live fails it only when bytes are
        /// missing. For example, expecting 1000 bytes and having received 600 gives `disconnected`.
        /// </summary>
        private void BulkFechou(IncomingTransfer transferencia)
        {
            if (!dono._emCurso.ContainsKey(transferencia.Offer.TransferId))
                return;
            var esperado = transferencia.Offer.Files.Sum(a => a.Size);
            var recebido = transferencia.BytesReceived;
            if (recebido >= esperado)
                return;
            Falhar(transferencia, "canal bulk",
                new IOException($"o canal de bytes fechou com {recebido} de {esperado} bytes"), "disconnected");
        }

        /// <summary>
        /// Requires 64 MiB of headroom beyond the offer. An offer of 10,000,000 bytes needs more
        /// than 77,108,864 bytes free. An unknown root, or an I/O or argument error, counts as
        /// enough space.
        /// </summary>
        private bool TemEspaco(long bytes)
        {
            try
            {
                var raiz = Path.GetPathRoot(Path.GetFullPath(dono._ajustes.DownloadsPath)) ?? string.Empty;
                if (raiz.Length == 0)
                    return true;
                return new DriveInfo(raiz).AvailableFreeSpace > bytes + 64L * 1024 * 1024;
            }
            catch (Exception e) when (e is IOException or ArgumentException)
            {
                return true;
            }
        }
    }
}
