/*
 * Accepts mutual-TLS connections on every interface, and on demand on loopback, and routes each
 * one by its first frame. A session.hello with role "screen" goes through ScreenChannelPolicy to
 * the screen host; anything else becomes a ControlChannel driven by a Sessao, which handles hello,
 * pairing, transfer offers, byte frames, clipboard and screen-control messages. A trusted control
 * session registers itself in _sessoes under the device id derived from its certificate, and the
 * outgoing calls (Send, SendClipboardAsync, SendFilesAsync, SendScreenInviteAsync) look it up
 * there. Accepted incoming transfers are tracked together in _emCurso, _remetentes and _liberadas,
 * filled in Aceitar and emptied in Descartar, while outgoing sends waiting for the peer's byte
 * channel wait in _saindo. Port is only meaningful after Start, and Dispose cancels the one token
 * that every accept loop and connection shares.
 */
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Obvevo.Core.Identity;
using Obvevo.Core.Pairing;
using Obvevo.Core.Protocol;
using Obvevo.Core.Screen.Api;
using Obvevo.Core.Screen.Policy;
using Obvevo.Core.Screen.Protocol;
using Obvevo.Core.Settings;
using Obvevo.Core.Transfers;

namespace Obvevo.Core.Transport;

/// <summary>
/// O canal de controle do desktop: escuta em TLS mútuo, sabe tratar uma requisição de
/// pareamento (valida a prova, confirma no usuário via evento, grava o TrustedPeer) e
/// uma oferta de transferência (cria o IncomingTransfer e emite o bulkToken).
/// </summary>
public sealed class ControlServer(DeviceIdentity identidade, TrustStore confianca, AppSettings ajustes,
    IScreenHosting? screen = null, ScreenInviteTokens? convitesScreen = null) : IDisposable
{
    /// <summary>
    /// How long SendFilesAsync waits for the transfer.response after sending transfer.offer, which
    /// gives the person on the other device two minutes to accept or decline before the send fails
    /// with a timeout.
    /// </summary>
    private static readonly TimeSpan Decisao = TimeSpan.FromMinutes(2);

    private readonly DeviceIdentity _identidade = identidade;
    private readonly TrustStore _confianca = confianca;
    private readonly AppSettings _ajustes = ajustes;
    /// <summary>
    /// The single cancellation source shared by both accept loops and every connection they serve;
    /// Send, clipboard pushes and failure notices also use its token when no caller token applies,
    /// and Dispose cancels it.
    /// </summary>
    private readonly CancellationTokenSource _parar = new();
    /// <summary>
    /// Null until Start runs; Dispose stops it if it exists.
    /// </summary>
    private TcpListener? _escuta;
    /// <summary>
    /// Bulk token to accepted incoming transfer: HelloAsync looks a bulk hello's token up here to
    /// bind that byte channel to the transfer. Aceitar adds the entry before the accept goes out
    /// and Descartar removes it.
    /// </summary>
    private readonly ConcurrentDictionary<string, IncomingTransfer> _liberadas = new();
    /// <summary>
    /// Transfer id to incoming transfer still open; Concluir, Cancelar, Falhar and BulkFechou use
    /// membership here to tell a live transfer from one already finished or discarded.
    /// </summary>
    private readonly ConcurrentDictionary<string, IncomingTransfer> _emCurso = new();
    /// <summary>
    /// Transfer id to the sender's control channel, kept so a failure detected on the byte channel
    /// can still send transfer.cancel through the control channel.
    /// </summary>
    private readonly ConcurrentDictionary<string, ControlChannel> _remetentes = new();

    // O motor de screen; null quando o desktop não hospeda a tela.
    private readonly IScreenHosting? _screen = screen;

    /// <summary>
    /// Invites issued by SendScreenInviteAsync and revoked by RevokeScreenInvite or a declined
    /// response live here; AtenderScreenAsync reaches the store only through the Consume callback
    /// it passes to the policy.
    /// </summary>
    private readonly ScreenInviteTokens _convitesScreen = convitesScreen ?? new ScreenInviteTokens();

    /// <summary>
    /// Server-wide flag that a pair.invite confirmation is waiting for the user; volatile because a
    /// session's reading task sets it and the accept or decline callback may clear it from another
    /// thread. Only the session that set it clears it, through SoltarPedido.
    /// </summary>
    private volatile bool _pedidoAberto;

    /// <summary>
    /// Handed to every IncomingTransfer that OfertaAsync creates.
    /// </summary>
    internal Action<string>? AoFecharParcial { get; set; }

    /// <summary>
    /// Copied into EndPatience when OfertaAsync creates an IncomingTransfer, so changing it affects
    /// only offers received afterwards.
    /// </summary>
    internal TimeSpan PacienciaNoFim { get; set; }
        = Obvevo.Core.Transfers.IncomingTransfer.DefaultEndPatience;

    /// <summary>
    /// Device id to live session. Registrar overwrites the entry, so the newest session for a
    /// device wins; Encerrar removes it only while it still points at that same session.
    /// </summary>
    private readonly ConcurrentDictionary<string, Sessao> _sessoes = new();
    /// <summary>
    /// Bulk token to an outgoing send waiting for the peer to open the byte channel itself;
    /// EsperarCanalDoParAsync adds it, HelloAsync completes it, and SendFilesAsync removes it when
    /// the send ends.
    /// </summary>
    private readonly ConcurrentDictionary<string, EnvioPendente> _saindo = new();

    /// <summary>
    /// False when no screen engine was passed in; the decision itself is made by
    /// ScreenCapabilities.
    /// </summary>
    public bool HostsScreen => ScreenCapabilities.HostsScreen(_screen);

    /// <summary>
    /// Sent in hello_ack and pair.result. Because the clipboard flag is read on each access,
    /// subscribing to the clipboard events later changes what the next ack advertises.
    /// </summary>
    public IReadOnlyList<string> Capabilities =>
        ScreenCapabilities.Advertised(HostsScreen, false, HandlesClipboard);

    /// <summary>
    /// The list sent in every hello this side dials: the control hello in AdotarFluxoAsync and the
    /// upload and download bulk hellos.
    /// </summary>
    public IReadOnlyList<string> ClientCapabilities =>
        ScreenCapabilities.AsClientWith(HandlesClipboard);

    /// <summary>
    /// Both events must have subscribers, because a peer that sees the capability may both push
    /// text and request it.
    /// </summary>
    public bool HandlesClipboard => ClipboardReceived != null && ClipboardRequested != null;

    /// <summary>
    /// Zero until Start reads back the port the operating system chose.
    /// </summary>
    public int Port { get; private set; }
    /// <summary>
    /// The pairing window used by pair.request: PareamentoAsync refuses when it is null or expired
    /// and clears it after one successful pairing.
    /// </summary>
    public Core.Pairing.PairingInvitation? Invitation { get; set; }

    public event Action<string>? Log;
    public event Action<PairedEvent>? Paired;

    /// <summary>Chegou uma transferência esperando decisão. Chama <see cref="PendingOffer.Accept"/> ou <see cref="PendingOffer.Decline"/> (de qualquer thread).</summary>
    public event Action<PendingOffer>? OfferReceived;

    /// <summary>Chegou um pedido de parear esperando confirmação. <b>Desautorizado até alguém responder.</b></summary>
    public event Action<PendingPairRequest>? PairRequested;

    public event Action<TransferProgressEvent>? TransferProgress;
    public event Action<TransferFinishedEvent>? TransferFinished;
    /// <summary>
    /// The reason is "disconnected", "checksum_mismatch", "io_error", a cause from CausaDoFim, or
    /// the reason the sender put in transfer.cancel.
    /// </summary>
    public event Action<string, string>? TransferFailed; // transferId, motivo
    public event Action? PeersChanged;
    /// <summary>
    /// Raised before the offer goes out; whether the peer declines, the send completes or an
    /// exception ends it, SendFilesAsync then raises OutgoingFinished for the same transfer id.
    /// </summary>
    public event Action<string, string, string, long>? OutgoingStarted; // transferId, peerName, label, totalBytes
    public event Action<string, long>? OutgoingProgress;               // transferId, bytesEnviados
    public event Action<string, string?>? OutgoingFinished;            // transferId, motivo (null = entregue)

    /// <summary>Chega a resposta do aparelho ao próprio convite screen (aceito ou recusado).</summary>
    public event Action<string, ScreenInviteResponsePayload>? ScreenInviteResponded;

    /// <summary>Chegou do aparelho pareado o aviso de que um cabo entrega a sessão screen.</summary>
    public event Action<string /*deviceId*/>? ScreenCableHintReceived;

    /// <summary>Chegou o texto da área de transferência de um par pareado — empurrado por ele
    /// ou em resposta a um pedido. A escrita na área de transferência fica do lado de quem assina.</summary>
    public event Action<ClipboardReceivedEvent>? ClipboardReceived;

    /// <summary>Chegou um pedido do texto da área de transferência deste computador. A resposta
    /// sai por <see cref="PendingClipboardRequest"/>.</summary>
    public event Action<PendingClipboardRequest>? ClipboardRequested;

    /// <summary>Um canal screen foi recusado antes de virar sessão: o evento nomeia quem e por quê.</summary>
    public event Action<string /*emissor*/, string /*quem*/>? ConnectionRejected;

    /// <summary>
    /// A causa firme de um fim de arquivo que falhou (antivírus, arquivo preso, arquivo
    /// sumido), para o motivo que vai ao evento de falha.
    /// </summary>
    internal static string? CausaDoFim(FileEndFailure falha) => falha switch
    {
        FileEndFailure.Antivirus => "antivirus",
        FileEndFailure.Locked => "file_locked",
        FileEndFailure.Missing => "file_missing",
        _ => null,
    };

    /// <summary>
    /// Opens the main listener and runs its accept loop in the background; until this returns Port
    /// is zero and no connection is served.
    /// </summary>
    public void Start()
    {
        _escuta = new TcpListener(IPAddress.Any, 0); // qualquer interface: o aparelho pode ligar pela rede ou pelo bridge de hotspot
        _escuta.Start();
        // Binding to port 0 lets the operating system pick a free port, so the real number only
        // exists after Start and has to be read back from LocalEndpoint.
        Port = ((IPEndPoint)_escuta.LocalEndpoint).Port;
        Log?.Invoke($"canal de controle na porta {Port}");
        var escuta = _escuta;
        // The listener is captured in a local so the loop keeps the instance it started with;
        // AceitarAsync handles its own errors, so the task is not awaited.
        _ = Task.Run(() => AceitarAsync(escuta, loopback: false, _parar.Token));
    }

    // Bind preguiçoso: só quem recebe um cabo abre o listener de laço de volta.
    private readonly Lock _travaLoopback = new();
    /// <summary>
    /// Guarded by _travaLoopback; null until the first StartLoopbackListener call and again after
    /// Dispose.
    /// </summary>
    private TcpListener? _escutaLoopback;

    /// <summary>
    /// Idempotent: while the loopback listener exists, further calls return its port instead of
    /// binding another one. Connections it accepts are marked loopback, which the screen path turns
    /// into a reverse-socket transport.
    /// </summary>
    public int StartLoopbackListener()
    {
        lock (_travaLoopback)
        {
            // A listener already exists, so its port is returned and no second accept loop starts.
            if (_escutaLoopback != null)
                return ((IPEndPoint)_escutaLoopback.LocalEndpoint).Port;
            // Bound to the loopback address only, so this listener is unreachable from the
            // network.
            var escuta = new TcpListener(IPAddress.Loopback, 0);
            escuta.Start();
            _escutaLoopback = escuta;
            var porta = ((IPEndPoint)escuta.LocalEndpoint).Port;
            Log?.Invoke($"listener de loopback do cabo na porta {porta}");
            _ = Task.Run(() => AceitarAsync(escuta, loopback: true, _parar.Token));
            return porta;
        }
    }

    /// <summary>
    /// Each accepted client is served on its own task, so a slow TLS handshake never holds up the
    /// next accept. Cancellation or a disposed listener ends the loop; any other socket error is
    /// logged and the loop keeps accepting unless shutdown has been requested.
    /// </summary>
    private async Task AceitarAsync(TcpListener escuta, bool loopback, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient tcp;
            try { tcp = await escuta.AcceptTcpClientAsync(ct); }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException e) { if (ct.IsCancellationRequested) break; Log?.Invoke($"falha ao aceitar: {e.Message}"); continue; }

            // A loopback connection carries its remote port (0 when the endpoint cannot be read),
            // which later becomes the RemotePort of a screen offer; network connections all share
            // one origin instance.
            ConnectionOrigin origem = loopback
                ? new ConnectionOrigin.Loopback(((IPEndPoint?)tcp.Client.RemoteEndPoint)?.Port ?? 0)
                : ConnectionOrigin.Network.Instance;
            _ = Task.Run(() => AtenderAsync(tcp, origem, ct), ct);
        }
    }

    /// <summary>
    /// Completes mutual TLS before reading anything; any exception, from the handshake or from
    /// serving the stream, is logged with the remote address, and the TLS peer and the socket are
    /// disposed either way.
    /// </summary>
    private async Task AtenderAsync(TcpClient tcp, ConnectionOrigin origem, CancellationToken ct)
    {
        var de = tcp.Client.RemoteEndPoint?.ToString() ?? "?";
        ConnectedPeer? par = null;
        try
        {
            // From here on the device is identified by the certificate fingerprint the handshake
            // produced, not by anything it declares in messages.
            par = await MutualTls.AcceptAsync(_identidade, tcp, null, ct);
            Log?.Invoke($"conexão de {de} — {par.Stream.SslProtocol}");
            await AtenderFluxoAsync(par.Stream, par.Fingerprint, origem, de, ct);
        }
        catch (Exception e) { Log?.Invoke($"{de}: {e.Message}"); }
        finally { par?.Dispose(); tcp.Dispose(); }
    }

    /// <summary>
    /// Lê a primeira moldura do fluxo: um <c>session.hello</c> com <c>role</c> <c>"screen"</c>
    /// entrega o fluxo ao motor de screen; qualquer outra coisa vira um canal de controle,
    /// que recebe os bytes já lidos.
    /// </summary>
    internal async Task AtenderFluxoAsync(Stream fluxo, byte[] fingerprint, ConnectionOrigin origem, string de,
        CancellationToken ct)
    {
        // Only the first frame is read here. For non-screen connections its raw bytes go to the
        // ControlChannel, which parses them again as its first message, so nothing already read is
        // lost.
        var primeira = await ControlChannel.ReadFirstFrameAsync(fluxo, ct);
        // Only this exact pair diverts the stream: a session.hello with role "control" or "bulk"
        // takes the control path and is handled by HelloAsync.
        if (primeira.Hello is { } hello && hello.Type == "session.hello"
            && hello.Field("role") == "screen")
        {
            await AtenderScreenAsync(fluxo, fingerprint, origem, de, hello, primeira.Leftover, ct);
            return;
        }
        // Trust is read from the store once per connection; a pairing during this connection
        // changes the session's own flag, not this local.
        var confiavel = _confianca.Find(fingerprint) != null;
        var sessao = new Sessao(this, fingerprint, confiavel);
        using var canal = new ControlChannel(fluxo, primeira.Bytes);
        var fim = new TaskCompletionSource();
        canal.Closed += _ => fim.TrySetResult();
        // MessageReceived is a plain Action, so TratarAsync runs without being awaited and reports
        // its failures through its own catch.
        canal.MessageReceived += envelope => sessao.TratarAsync(canal, envelope, ct);
        canal.BulkReceived += payload => sessao.TratarBulk(payload);
        // Ends when either the read loop finishes or the channel reports Closed; Encerrar then
        // releases a pending pair request, fails or closes any bound transfer and drops the
        // session's registration.
        await Task.WhenAny(canal.RunAsync(ct), fim.Task);
        sessao.Encerrar();
        Log?.Invoke($"{de} desconectou");
    }

    /// <summary>
    /// Validates the screen hello, asks ScreenChannelPolicy to authorize it, sends the ack and
    /// hands the raw stream to the screen engine for the rest of the connection. Every refusal
    /// answers with a session.error and returns, after which AtenderAsync disposes the connection.
    /// </summary>
    private async Task AtenderScreenAsync(Stream fluxo, byte[] fingerprint, ConnectionOrigin origem,
        string de, Envelope hello, ReadOnlyMemory<byte> sobra, CancellationToken ct)
    {
        // No ControlChannel exists on this path, so the error envelope is written straight to the
        // stream, as a reply to the hello's id, after logging and raising ConnectionRejected with
        // the remote address.
        async Task Recusar(string codigo, string motivo)
        {
            Log?.Invoke($"  canal screen de {de} recusado: {codigo} — {motivo}");
            ConnectionRejected?.Invoke(de, $"canal screen: {motivo}");
            await EscreverAsync(fluxo, Envelope.Error(codigo, motivo, false, hello.Id), ct);
        }
        // A missing deviceId, a screenToken key present with a null value, or a versions field
        // that is not a list of integers are all refused as malformed; an absent screenToken is
        // allowed and reaches the policy as null.
        var deviceId = hello.Field("deviceId");
        // "screenToken": null num hello é malformado.
        var tokenMal = hello.Has("screenToken") && hello.Field("screenToken") == null;
        if (deviceId == null || tokenMal
            || hello.Integers("versions") is not IReadOnlyList<long> versoes)
        {
            await Recusar("malformed", "hello ilegível");
            return;
        }
        // The envelope's own version must be 1 and the offered list must include 1; a hello
        // offering versions [2, 3] is refused with unsupported_version.
        if (hello.Version != 1 || !versoes.Contains(1))
        {
            await Recusar("unsupported_version", "nenhuma versão em comum");
            return;
        }
        // The trusted peer may be null here; the policy decides what that means. It also receives
        // the hosting flag, the origin and the token store's Consume as a callback.
        var confiavel = _confianca.Find(fingerprint);
        var decisao = ScreenChannelPolicy.Authorize(deviceId, fingerprint, confiavel, HostsScreen,
            hello.Field("screenToken"), origem, (token, quem) => _convitesScreen.Consume(token, quem));
        if (decisao is ScreenChannelDecision.Refuse recusa)
        {
            await Recusar(recusa.Code, recusa.Message);
            return;
        }
        var autorizacao = ((ScreenChannelDecision.Accept)decisao).Authorization;
        // A loopback origin becomes SocketReverso with its remote port; a network origin becomes
        // Direto with no port.
        ScreenTransportKind tipoTransporte = origem is ConnectionOrigin.Loopback
            ? ScreenTransportKind.SocketReverso : ScreenTransportKind.Direto;
        var oferta = new ScreenChannelOffer(confiavel!, tipoTransporte,
            (origem as ConnectionOrigin.Loopback)?.RemotePort, autorizacao,
            hello.Strings("capabilities") ?? Array.Empty<string>());
        // The ack goes out before the stream is handed over, so the peer receives it ahead of any
        // traffic from the screen engine.
        await EscreverAsync(fluxo, AckDe(hello, confiavel: true), ct);
        Log?.Invoke($"  canal screen aceito de {confiavel!.DeviceId} ({autorizacao}, {oferta.Transport})");
        try
        {
            // The bytes that arrived behind the hello frame are passed along so the engine reads
            // them first.
            await _screen!.AcceptAsync(oferta, fluxo, sobra, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception e)
        {
            Log?.Invoke($"  sessão screen de {confiavel!.DeviceId} terminou com erro: {e.Message}");
        }
        // Logged once the engine returns, whether it ended normally, by shutdown or with a logged
        // error.
        Log?.Invoke($"  canal screen de {confiavel!.DeviceId} fechou");
    }

    /// <summary>
    /// Writes one control frame directly and flushes it, so the envelope is on the wire before the
    /// caller continues or the connection is closed.
    /// </summary>
    private static async Task EscreverAsync(Stream fluxo, Envelope envelope, CancellationToken ct)
    {
        await fluxo.WriteAsync(Framing.Encode(FrameType.Control, envelope.ToBytes()), ct);
        await fluxo.FlushAsync(ct);
    }

    /// <summary>
    /// Builds the hello_ack with a fresh messageId and reply_to set to the hello's id. The trusted
    /// flag tells the peer whether this desktop knows its certificate, and Capabilities is read at
    /// the moment of the call.
    /// </summary>
    private Envelope AckDe(Envelope hello, bool confiavel) =>
        Envelope.Create("session.hello_ack", new
        {
            protocolVersion = 1,
            messageId = Guid.NewGuid().ToString(),
            deviceId = _identidade.DeviceId,
            displayName = _ajustes.DisplayName,
            platform = "windows",
            appVersion = AppVersion,
            capabilities = Capabilities,
            trusted = confiavel,
        }, replyTo: hello.Id);

    /// <summary>
    /// Manda <c>screen.invite</c> para o aparelho dono de <paramref name="deviceId"/> na
    /// sessão de controle já aberta.
    /// </summary>
    public async Task<ScreenInvitePayload> SendScreenInviteAsync(string deviceId, ScreenMode mode, CancellationToken ct = default)
    {
        // Checked in order: this desktop hosts the screen, the device has a registered session
        // with a control channel, and that peer's hello advertised screen.client; each failure
        // throws ScreenInviteException with its own reason.
        if (!HostsScreen)
            throw new ScreenInviteException(ScreenInviteFailure.NotScreenHost, deviceId);
        if (!_sessoes.TryGetValue(deviceId, out var sessao) || sessao.Canal == null)
            throw new ScreenInviteException(ScreenInviteFailure.NoSession, deviceId);
        if (!sessao.Capacidades.Contains("screen.client"))
            throw new ScreenInviteException(ScreenInviteFailure.PeerNotScreenClient, deviceId);
        // The issued payload carries the ScreenId that RevokeScreenInvite and a declined
        // invite_response later refer to.
        var convite = _convitesScreen.Issue(deviceId, mode);
        await sessao.Canal.SendAsync(Envelope.CreateJson("screen.invite", convite.ToJson()), ct);
        Log?.Invoke($"screen.invite {convite.ScreenId} para {deviceId}");
        return convite;
    }

    /// <summary>Revoga um convite screen ainda não consumido.</summary>
    public bool RevokeScreenInvite(System.Guid screenId) => _convitesScreen.Revoke(screenId);

    /// <summary>As capacidades que o par anunciou no hello do canal de controle (vazio antes dele chegar).</summary>
    public IReadOnlySet<string> PeerCapabilities(string deviceId) =>
        _sessoes.TryGetValue(deviceId, out var sessao) ? sessao.Capacidades : new HashSet<string>();

    /// <summary>
    /// Adota uma ligação de saída já estabelecida com um par pareado: manda o hello, espera o
    /// hello_ack e mantém a sessão de controle até ela cair.
    /// </summary>
    public Task<string> AdotarAsync(ConnectedPeer par, PeerEndpoint onde, Action<string> aoAbrir, CancellationToken ct)
        => AdotarFluxoAsync(par.Stream, par.Fingerprint, onde, aoAbrir, ct);

    /// <summary>
    /// The outgoing path: the peer must already be in the trust store, or this throws before any
    /// message is sent. The session starts trusted and carries a download callback, so an offer it
    /// accepts makes this side dial the byte channel back to the same endpoint. Returns the
    /// certificate's device id once the connection has dropped.
    /// </summary>
    internal async Task<string> AdotarFluxoAsync(Stream fluxo, byte[] fingerprint, PeerEndpoint onde,
        Action<string> aoAbrir, CancellationToken ct)
    {
        var conhecido = _confianca.Find(fingerprint)
            ?? throw new TransferException("conexão de saída para um par não pareado");
        var sessao = new Sessao(this, fingerprint, confiavel: true,
            transferencia => BaixarAsync(onde, fingerprint, transferencia, ct));
        // The stored name serves until the hello_ack supplies the peer's current one.
        sessao.Identificar(conhecido.DisplayName);
        using var canal = new ControlChannel(fluxo);
        var fim = new TaskCompletionSource();
        var ack = new TaskCompletionSource<Envelope>();
        // A close both ends the session wait and fails the ack wait, so a peer that drops before
        // answering ends the wait at once instead of waiting out the deadline.
        canal.Closed += erro => { fim.TrySetResult(); ack.TrySetException(erro); };
        canal.MessageReceived += envelope =>
        {
            // The ack is consumed here and never reaches the session, which ignores that type
            // anyway.
            if (envelope.Type == "session.hello_ack") { ack.TrySetResult(envelope); return; }
            sessao.TratarAsync(canal, envelope, ct);
        };
        canal.BulkReceived += payload => sessao.TratarBulk(payload);
        // Reading starts before the hello is sent so a fast ack cannot be missed.
        var leitura = canal.RunAsync(ct);
        await canal.SendAsync(Envelope.Create("session.hello", new
        {
            versions = new[] { 1 },
            role = "control", // sem isto o aparelho abriria um canal de bulk no mesmo socket
            deviceId = _identidade.DeviceId,
            displayName = _ajustes.DisplayName,
            platform = "windows",
            appVersion = AppVersion,
            capabilities = ClientCapabilities,
        }), ct);
        // Ten seconds for the ack; on timeout the TransferException leaves the method and the
        // using disposes the channel.
        var prazo = Task.Delay(TimeSpan.FromSeconds(10), ct);
        if (await Task.WhenAny(ack.Task, prazo) == prazo)
            throw new TransferException("o par não respondeu ao hello");
        var resposta = await ack.Task;
        // The device id always comes from the certificate fingerprint; a different id declared in
        // the ack is only logged.
        var deviceId = DeviceId.FromFingerprint(fingerprint);
        if (resposta.Field("deviceId") is { } anunciado && anunciado != deviceId)
            Log?.Invoke($"hello_ack declara {anunciado}, mas o certificado é de {deviceId} — vale o certificado");
        sessao.Identificar(resposta.Field("displayName") ?? conhecido.DisplayName);
        // The set is replaced, not merged; an ack without capabilities leaves it empty, which
        // blocks SendScreenInviteAsync.
        sessao.Capacidades = new HashSet<string>(resposta.Strings("capabilities") ?? []);
        // Canal and Onde make this session usable by SendFilesAsync, and Onde tells it to dial the
        // upload byte channel rather than wait for the peer.
        sessao.Canal = canal;
        sessao.Onde = onde;
        // Only an explicit false counts as not trusted; then the session is not registered, so
        // Send and SendFilesAsync cannot reach it and aoAbrir is not called. An absent flag takes
        // the normal path.
        if (resposta.Flag("trusted") == false)
            Log?.Invoke($"ligação com {conhecido.DisplayName} de pé, mas ELE NÃO NOS CONHECE " +
                        $"— é preciso parear de novo ({deviceId})");
        else
        {
            Log?.Invoke($"ligação com {conhecido.DisplayName} de pé ({deviceId})");
            sessao.Registrar(deviceId);
            aoAbrir?.Invoke(deviceId);
        }
        try
        {
            // Held until the read loop ends or Closed fires; the finally unregisters the session
            // even when the wait throws.
            await Task.WhenAny(leitura, fim.Task);
        }
        finally
        {
            sessao.Encerrar();
            Log?.Invoke($"ligação com {conhecido.DisplayName} caiu");
        }
        return deviceId;
    }

    /// <summary>Pares com sessão viva neste servidor, sem esperar ninguém procurar.</summary>
    public IReadOnlyList<(string DeviceId, string Name)> ConnectedPeers =>
        [.. _sessoes.Select(p => (p.Key, p.Value.Nome))];

    /// <summary>Chegou um envelope de outro tipo num canal de controle pareado.</summary>
    public event Action<string, Envelope>? MessageReceived;

    /// <summary>
    /// Manda um envelope ao par conectado de <paramref name="deviceId"/>.
    /// Devolve false se ele não tiver sessão de controle.
    /// </summary>
    public bool Send(string deviceId, string type, object payload)
    {
        // Fire-and-forget: true only means a registered session with a control channel existed,
        // not that the envelope arrived.
        if (!_sessoes.TryGetValue(deviceId, out var sessao) || sessao.Canal is not { } canal)
            return false;
        _ = canal.SendAsync(Envelope.Create(type, payload), _parar.Token);
        return true;
    }

    /// <summary>
    /// O texto da área de transferência para um par: empurrado pelo canal de controle,
    /// na mesma sessão do pareamento, como <c>clipboard.push</c>.
    /// </summary>
    public async Task<bool> SendClipboardAsync(string deviceId, string texto, CancellationToken ct = default)
    {
        if (!_sessoes.TryGetValue(deviceId, out var sessao) || sessao.Canal is not { } canal)
            return false;
        // The text is shaped by ClipboardText with a limit of 262144 (256 × 1024); the returned
        // flag goes out as truncated so the receiver knows it got a cut version.
        var (cortado, truncado) = ClipboardText.FormaDoFio(texto, 262144);
        try
        {
            await canal.SendAsync(Envelope.Create("clipboard.push",
                new { id = Guid.NewGuid().ToString(), text = cortado, truncated = truncado }),
                ct.CanBeCanceled ? ct : _parar.Token);
            return true;
        }
        catch (Exception e)
        {
            // Send failures are logged and reported as false rather than thrown.
            Log?.Invoke($"clipboard.push para {sessao.Nome} não saiu: {e.GetType().Name}: {e.Message}");
            return false;
        }
    }

    /// <summary>Manda arquivos para um aparelho pareado. Devolve o motivo de falha ou null.</summary>
    public async Task<string?> SendFilesAsync(string deviceId, IReadOnlyList<string> caminhos, CancellationToken ct = default)
    {
        // Returns a reason string instead of throwing: "not_connected" without a registered
        // session, "no_files" when inspection finds nothing to send.
        if (!_sessoes.TryGetValue(deviceId, out var sessao) || sessao.Canal == null)
            return "not_connected";
        var files = OutgoingTransfer.Inspecionar(caminhos);
        if (files.Count == 0)
            return "no_files";

        var envio = new OutgoingTransfer(files, deviceId);
        var controle = sessao.Canal;
        // One file is labelled by its name, several by count, so three files read "3 arquivos".
        var label = files.Count == 1 ? files[0].Name : $"{files.Count} arquivos";
        OutgoingStarted?.Invoke(envio.TransferId, sessao.Nome, label, envio.TotalBytes);
        Log?.Invoke($"enviando {label} ({envio.TotalBytes} bytes) para {sessao.Nome}");
        ControlChannel? bulk = null;
        ConnectedPeer? subida = null;
        try
        {
            var oferta = Envelope.Create("transfer.offer", envio.OfferPayload());
            // Matches the answer by reply_to, or by type when the peer sends transfer.response
            // without one; after two minutes the TimeoutException reaches the catch below and its
            // message becomes the failure reason.
            var resposta = await EsperarRespostaAsync(controle, oferta, Decisao, ct, "transfer.response");
            // Only an explicit true accepts; false or a missing flag is a decline, reported with
            // the peer's reason or "declined".
            if (resposta.Flag("accept") != true)
            {
                var motivo = resposta.Field("reason") ?? "declined";
                Log?.Invoke($"  recusado: {motivo}");
                OutgoingFinished?.Invoke(envio.TransferId, motivo);
                return motivo;
            }
            // An accept without a bulk token cannot open any byte channel, so it is treated as a
            // failure.
            envio.BulkToken = resposta.Field("bulkToken")
                ?? throw new TransferException("aceite sem bulkToken");
            // Com onde bater no aparelho, o Windows disca o bulk. Sem isso, espera ele abrir
            // o canal de bytes a partir da sessão dele.
            if (sessao.Onde is { } onde)
            {
                Log?.Invoke($"  aceito — discando o canal de bytes em {onde.Host}:{onde.Port}");
                (subida, bulk) = await SubirAsync(onde, sessao.Fingerprint, envio, ct);
            }
            else
            {
                Log?.Invoke("  aceito — esperando o aparelho abrir o canal de bytes");
                // Waits up to 30 seconds for the peer to open a bulk channel carrying this token.
                bulk = await EsperarCanalDoParAsync(envio, controle, ct);
            }
            // Files go strictly in order; after each one a transfer.complete with its index and
            // the hash SendFileAsync returned travels on the byte channel, behind that file's
            // chunks.
            for (var i = 0; i < envio.Files.Count; i++)
            {
                var soma = await envio.SendFileAsync(
                    i,
                    (quadro, token) => bulk.SendBulkAsync(quadro, token),
                    enviados => OutgoingProgress?.Invoke(envio.TransferId, enviados),
                    ct);
                await bulk.SendAsync(Envelope.Create("transfer.complete",
                    new { transferId = envio.TransferId, fileIndex = i, sha256 = soma }), ct);
                Log?.Invoke($"  enviado {envio.Files[i].Name}");
            }
            // Um respiro para o último envelope chegar antes de o canal de bytes fechar.
            await Task.Delay(TimeSpan.FromMilliseconds(500), ct);
            // Null as the reason means delivered.
            OutgoingFinished?.Invoke(envio.TransferId, null);
            return null;
        }
        catch (Exception e)
        {
            // Any failure, including a timeout or a dropped channel, is reported with the
            // exception message as the reason.
            Log?.Invoke($"  envio falhou: {e.GetType().Name}: {e.Message}");
            OutgoingFinished?.Invoke(envio.TransferId, e.Message);
            return e.Message;
        }
        finally
        {
            // The _saindo entry is removed whenever a token was assigned. The socket and its
            // channel are disposed only when this side dialed them; a channel the peer opened
            // belongs to its connection handler, whose using disposes it.
            if (envio.BulkToken != null) _saindo.TryRemove(envio.BulkToken, out _);
            subida?.Dispose();
            if (subida != null) bulk?.Dispose();
        }
    }

    /// <summary>
    /// Envia o pedido e espera, no canal, pelo envelope que o responde — pelo
    /// <c>reply_to</c>, ou pelo tipo quando o aparelho o manda sem <c>reply_to</c>.
    /// O assinante é retirado do canal no fim.
    /// </summary>
    private static async Task<Envelope> EsperarRespostaAsync(ControlChannel canal, Envelope pedido,
        TimeSpan prazo, CancellationToken ct, string? tambemPorTipo = null)
    {
        // Continuations run asynchronously so the awaiting code does not resume on the channel's
        // reading thread inside the event handler.
        var espera = new TaskCompletionSource<Envelope>(TaskCreationOptions.RunContinuationsAsynchronously);
        void Ao(Envelope recebido)
        {
            if (recebido.ReplyTo == pedido.Id
                || (recebido.ReplyTo == null && recebido.Type == tambemPorTipo))
                espera.TrySetResult(recebido);
        }
        // Subscribed before the request is sent so an immediate reply is still caught, and
        // unsubscribed in the finally on every exit.
        canal.MessageReceived += Ao;
        try
        {
            await canal.SendAsync(pedido, ct);
            // The deadline starts once the send has completed.
            var vencido = Task.Delay(prazo, ct);
            if (await Task.WhenAny(espera.Task, vencido) == vencido)
                throw new TimeoutException("o aparelho não respondeu");
            return await espera.Task;
        }
        finally { canal.MessageReceived -= Ao; }
    }

    /// <summary>
    /// Disca o canal de bytes de subida: o hello sai com <c>role</c> e <c>bulkToken</c> e
    /// espera a resposta do aparelho antes de devolver o canal.
    /// </summary>
    private async Task<(ConnectedPeer Socket, ControlChannel Canal)> SubirAsync(PeerEndpoint onde, byte[] fingerprint,
        OutgoingTransfer envio, CancellationToken ct)
    {
        // Dials with the expected fingerprint, the same one the control session was authenticated
        // with.
        var par = await MutualTls.ConnectAsync(_identidade, onde.Host, onde.Port, fingerprint, ct);
        try
        {
            var canal = new ControlChannel(par.Stream);
            canal.Closed += erro => Log?.Invoke($"  canal de subida caiu: {erro.Message}");
            // The read loop must run for the reply to the hello to be seen; it is not awaited
            // here.
            _ = canal.RunAsync(ct);
            // The upload hello carries the transfer's bulk token; the call returns once any
            // envelope replying to the hello arrives within ten seconds, and that envelope is not
            // inspected further.
            await EsperarRespostaAsync(canal, Envelope.Create("session.hello", new
            {
                versions = new[] { 1 },
                role = "bulk",
                bulkRole = "upload",
                bulkToken = envio.BulkToken,
                deviceId = _identidade.DeviceId,
                displayName = _ajustes.DisplayName,
                platform = "windows",
                appVersion = AppVersion,
                capabilities = ClientCapabilities,
            }), TimeSpan.FromSeconds(10), ct);
            Log?.Invoke($"  canal de subida aberto para {envio.TransferId}");
            // On success the socket belongs to the caller, which disposes it in SendFilesAsync's
            // finally.
            return (par, canal);
        }
        catch
        {
            // Disposed here on any failure, since the caller never receives it.
            par.Dispose();
            throw;
        }
    }

    /// <summary>O outro extremo da mesma chamada: declarou, foi aceito — agora fica à espera do canal de bytes que o par abre.</summary>
    private async Task<ControlChannel> EsperarCanalDoParAsync(OutgoingTransfer envio, ControlChannel controle, CancellationToken ct)
    {
        // Registered under the bulk token so that HelloAsync, seeing a bulk hello with this token
        // on any accepted connection, completes the wait with that connection's channel.
        var chegada = new TaskCompletionSource<ControlChannel>(TaskCreationOptions.RunContinuationsAsynchronously);
        _saindo[envio.BulkToken!] = new EnvioPendente(envio, controle, chegada);
        // Thirty seconds for the peer to open the byte channel after it accepted.
        var vencido = Task.Delay(TimeSpan.FromSeconds(30), ct);
        if (await Task.WhenAny(chegada.Task, vencido) == vencido)
            throw new TimeoutException("o aparelho aceitou e não abriu o canal de bytes");
        return await chegada.Task;
    }

    /// <summary>
    /// O canal de bytes de descida: discado em mTLS no endereço da sessão de controle, com
    /// o hello de bulk que carrega o token desta transferência.
    /// </summary>
    private async Task BaixarAsync(PeerEndpoint onde, byte[] fingerprint, IncomingTransfer transferencia, CancellationToken ct)
    {
        // Each download gets a fresh trusted session bound to the transfer, so byte frames on this
        // connection are written to it. semCanal records why the channel ended, and Encerrar in
        // the finally uses it to decide between failing the transfer as disconnected and checking
        // how many bytes arrived.
        var id = transferencia.Offer.TransferId;
        var sessao = new Sessao(this, fingerprint, confiavel: true);
        sessao.Identificar(transferencia.Offer.PeerName);
        sessao.LigarBulk(transferencia);
        Exception? semCanal = null;
        try
        {
            using var par = await MutualTls.ConnectAsync(_identidade, onde.Host, onde.Port, fingerprint, ct);
            using var canal = new ControlChannel(par.Stream);
            var fim = new TaskCompletionSource();
            sessao.LigarCanalBulk(canal);
            canal.Closed += _ => fim.TrySetResult();
            canal.BulkReceived += payload => sessao.TratarBulk(payload);
            // A session.error on this channel is the sender refusing it; other envelopes, such as
            // transfer.complete, go to the session as usual.
            canal.MessageReceived += envelope =>
            {
                // Um session.error do remetente neste canal é a recusa dele: vira o motivo da falha.
                if (envelope.Type == "session.error")
                {
                    Log?.Invoke($"  canal de descida recusado: {envelope.Field("code")} " +
                                $"— {envelope.Field("message")}");
                    // The first recorded cause is kept, so a later exception cannot replace the
                    // sender's refusal.
                    semCanal ??= new IOException($"o remetente recusou o canal de bytes: " +
                                                 $"{envelope.Field("code")} — {envelope.Field("message")}");
                    fim.TrySetResult();
                    return;
                }
                sessao.TratarAsync(canal, envelope, ct);
            };
            // Reading starts before the hello so the sender's reply or error is not missed.
            var leitura = canal.RunAsync(ct);
            await canal.SendAsync(Envelope.Create("session.hello", new
            {
                versions = new[] { 1 },
                role = "bulk",
                bulkRole = "download",
                bulkToken = transferencia.BulkToken,
                deviceId = _identidade.DeviceId,
                displayName = _ajustes.DisplayName,
                platform = "windows",
                appVersion = AppVersion,
                capabilities = ClientCapabilities,
            }), ct);
            Log?.Invoke($"  canal de descida aberto para {id}");
            await Task.WhenAny(leitura, fim.Task);
            Log?.Invoke($"  canal de descida de {id} fechou");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception e)
        {
            Log?.Invoke($"  canal de descida de {id} falhou: {e.Message}");
            semCanal ??= e;
        }
        finally { sessao.Encerrar(semCanal); }
    }

    private static string AppVersion => VersaoDoApp.Atual;

    /// <summary>
    /// Accepts only base64url that decodes to exactly 32 bytes, such as a 43-character unpadded
    /// string; null, empty, malformed text or any other length gives null, which the pairing
    /// handlers refuse as invalid_proof.
    /// </summary>
    private static byte[]? Decodificar(string? base64url)
    {
        if (string.IsNullOrEmpty(base64url)) return null;
        try
        {
            var bytes = Base64Url.DecodeFromChars(base64url.AsSpan());
            return bytes.Length == 32 ? bytes : null; // SHA-256
        }
        catch (FormatException) { return null; }
    }

    /// <summary>
    /// Cancelling first makes the accept loops treat the listener stops as shutdown and exit
    /// quietly. The loopback listener is stopped under its lock and cleared, and the token source
    /// is disposed last, after everything that reads it has been told to stop.
    /// </summary>
    public void Dispose()
    {
        _parar.Cancel();
        _escuta?.Stop();
        lock (_travaLoopback) { _escutaLoopback?.Stop(); _escutaLoopback = null; }
        _parar.Dispose();
    }

    /// <summary>
    /// An outgoing send waiting for the peer's byte channel: the transfer, its control channel, and
    /// the completion that HelloAsync fills with the channel the peer opened.
    /// </summary>
    private sealed record EnvioPendente(OutgoingTransfer Transferencia, ControlChannel Controle,
        TaskCompletionSource<ControlChannel> Bulk);

    /// <summary>
    /// Uma sessão de um canal aceito ou discado: o controle (hello, pareamento, ofertas,
    /// área de transferência, screen) e, quando ligado a uma transferência, os bytes dela.
    /// </summary>
    private sealed class Sessao
    {
        private readonly ControlServer _dono;
        private readonly byte[] _fingerprint;
        /// <summary>
        /// Starts from the trust store, or true for dialed and download sessions; pairing sets it
        /// to true, and every case guarded by it in TratarAsync depends on its current value.
        /// </summary>
        private bool _confiavel;
        /// <summary>
        /// Set only for sessions created by AdotarFluxoAsync: after an offer is accepted it dials
        /// the download channel. When null, the peer is expected to open the byte channel itself.
        /// </summary>
        private readonly Func<IncomingTransfer, Task>? _baixar;
        /// <summary>
        /// The incoming transfer whose bytes this session writes; set by LigarBulk or by a bulk
        /// hello, and cleared by Falhar and Encerrar.
        /// </summary>
        private IncomingTransfer? _bulk;
        private ControlChannel? _canalBulk;
        /// <summary>
        /// Transfer ids accepted through this session's control channel; locked because accept
        /// callbacks may run on other threads, and Encerrar fails those still open as disconnected.
        /// </summary>
        private readonly HashSet<string> _minhas = [];
        private string _nome = "aparelho";
        /// <summary>
        /// Set once a failure detaches the transfer, so frames still in flight are dropped without
        /// a log line each.
        /// </summary>
        private bool _bulkEncerrado;
        /// <summary>
        /// Marks this session as the owner of the server's pending-pair flag, so SoltarPedido never
        /// clears a request another session is holding.
        /// </summary>
        private volatile bool _pedidoMeu;

        public Sessao(ControlServer dono, byte[] fingerprint, bool confiavel,
            Func<IncomingTransfer, Task>? baixar = null)
        {
            _dono = dono;
            _fingerprint = fingerprint;
            _confiavel = confiavel;
            _baixar = baixar;
        }

        // As capacidades que o par anunciou no hello dele: o que decide se se pode mandar
        // screen.invite a este aparelho.
        public IReadOnlySet<string> Capacidades { get; set; } = new HashSet<string>();
        // O canal de controle desta sessão: o convite de screen é um envelope por ele.
        public ControlChannel? Canal { get; set; }
        /// <summary>
        /// Null until Registrar runs; the screen and clipboard handlers ignore messages while it is
        /// null.
        /// </summary>
        public string? DeviceId { get; private set; }
        public string Nome => _nome;
        /// <summary>
        /// Set only on sessions this side dialed; SendFilesAsync uses it to dial the upload
        /// channel.
        /// </summary>
        public PeerEndpoint? Onde { get; set; }
        public byte[] Fingerprint => _fingerprint;

        /// <summary>
        /// Overwrites any earlier session for the same device and raises PeersChanged, so the
        /// newest connection is the one outgoing calls use.
        /// </summary>
        public void Registrar(string deviceId)
        {
            DeviceId = deviceId;
            _dono._sessoes[deviceId] = this;
            _dono.PeersChanged?.Invoke();
        }

        public void Identificar(string nome) => _nome = nome;

        /// <summary>Liga esta sessão à transferência cujos bytes <see cref="TratarBulk"/> grava.</summary>
        public void LigarBulk(IncomingTransfer transferencia) => _bulk = transferencia;

        /// <summary>O canal de bytes desta sessão, para avisar e fechar quando a transferência falha.</summary>
        public void LigarCanalBulk(ControlChannel canal) => _canalBulk = canal;

        /// <summary>
        /// Dispatches by type. Cases guarded by the trust flag fall through to default when the
        /// session is untrusted, where they are logged as refused; session.hello, pair.request and
        /// pair.invite are served before trust. Any exception from a handler is caught and logged.
        /// </summary>
        public async Task TratarAsync(ControlChannel canal, Envelope envelope, CancellationToken ct)
        {
            _dono.Log?.Invoke($"  <- {envelope.Type}");
            try
            {
                switch (envelope.Type)
                {
                    case "session.hello":
                        await HelloAsync(canal, envelope, ct);
                        break;
                    case "pair.request":
                        await PareamentoAsync(canal, envelope, ct);
                        break;
                    case "pair.invite":
                        await ConviteAsync(canal, envelope, ct);
                        break;
                    case "screen.invite_response" when _confiavel: // o aparelho decidiu sobre o meu convite
                    case "screen.cable_hint" when _confiavel:
                        await ScreenControleAsync(canal, envelope, ct);
                        break;
                    case "transfer.offer" when _confiavel:
                        await OfertaAsync(canal, envelope, ct);
                        break;
                    case "transfer.complete" when _confiavel:
                        // With no bound transfer this is the control channel, and the work moves
                        // to the thread pool; on a byte channel it runs inline, in order after the
                        // frames already read from that same channel.
                        if (_bulk == null)
                            _ = Task.Run(() => Concluir(envelope), ct);
                        else
                            Concluir(envelope);
                        break;
                    case "transfer.cancel" when _confiavel:
                        Cancelar(envelope);
                        break;
                    case "session.hello_ack":
                        break; // resposta de quem fez a conexão de saída; quem discou lê direto
                    case "transfer.progress" when _confiavel:
                        break;
                    case "clipboard.push" when _confiavel:
                    case "clipboard.response" when _confiavel: // o que veio pedido: mesma moldura, mesmo destino
                        ClipboardRecebido(envelope);
                        break;
                    case "clipboard.request" when _confiavel:
                        await ClipboardPedidoAsync(canal, envelope, ct);
                        break;

                    // Unknown types from a trusted, registered session are forwarded to
                    // MessageReceived with the device id; otherwise they are only logged.
                    default:
                        var dono = DeviceId;
                        if (_confiavel && dono != null) { _dono.MessageReceived?.Invoke(dono, envelope); break; }
                        _dono.Log?.Invoke(_confiavel ? $"  {envelope.Type} ignorado (sem tratador)"
                            : $"  {envelope.Type} recusado: ainda não pareado (confiavel={_confiavel})");
                        break;
                }
            }
            catch (Exception e) { _dono.Log?.Invoke($"  falha em {envelope.Type}: {e.Message}"); }
        }

        /// <summary>
        /// Handles a hello arriving on an accepted connection. The role defaults to "control", the
        /// declared deviceId must match the certificate, and "screen" is refused here because that
        /// role needs its own connection. Bulk roles bind the channel to an outgoing send or to an
        /// accepted incoming transfer; a control hello sets the channel and capabilities and
        /// registers the session when trusted.
        /// </summary>
        private async Task HelloAsync(ControlChannel canal, Envelope envelope, CancellationToken ct)
        {
            var role = envelope.Field("role") ?? "control";
            // O deviceId anunciado tem de ser o mesmo derivado do certificado.
            if (!ScreenChannelPolicy.DeclaredDeviceIdMatches(envelope.Field("deviceId"), _fingerprint))
            {
                await FecharComErroAsync(canal, envelope, "unauthorized",
                    "deviceId não confere com o certificado", ct);
                return;
            }
            if (role == "screen")
            {
                // O canal screen não passa por aqui: ele precisa de uma conexão própria.
                await FecharComErroAsync(canal, envelope, "unsupported_type",
                    "o canal screen precisa de uma conexão própria", ct);
                return;
            }
            // The announced name, or "aparelho", is used in every later log line and event of this
            // session.
            _nome = envelope.Field("displayName") ?? "aparelho";
            if (role == "bulk")
            {
                var emitido = envelope.Field("bulkToken");
                // O canal de bytes de um envio nosso que o aparelho abriu.
                if (emitido != null && _dono._saindo.TryGetValue(emitido, out var saindo))
                {
                    // Answers with trusted true, hands the channel to the waiting SendFilesAsync
                    // and returns early, so only this one ack goes out.
                    Canal = canal;
                    await canal.SendAsync(_dono.AckDe(envelope, confiavel: true), ct);
                    _dono.Log?.Invoke($"  canal bulk de subida aberto por {_nome}");
                    saindo.Bulk.TrySetResult(canal);
                    return;
                }
                // An unknown or missing token is answered with session.error; the connection stays
                // open, but with no transfer bound its byte frames are discarded.
                if (emitido == null || !_dono._liberadas.TryGetValue(emitido, out var transferencia))
                {
                    _dono.Log?.Invoke("  canal bulk sem token válido — recusado");
                    await canal.SendAsync(Envelope.Create("session.error",
                        new { code = "unauthorized", message = "bulkToken desconhecido" }, envelope.Id), ct);
                    return;
                }
                // From now on this session writes the transfer's frames and can close this channel
                // if the transfer fails.
                _bulk = transferencia;
                _canalBulk = canal;
                _dono.Log?.Invoke($"  canal bulk de {_nome} ligado a {transferencia.Offer.TransferId}");
            }
            else
            {
                _dono.Log?.Invoke($"  hello de {_nome} — {envelope.Field("platform")}");
                Canal = canal;
                Capacidades = new HashSet<string>(envelope.Strings("capabilities") ?? []);
                // An untrusted session is not registered here, so it stays invisible to the
                // outgoing calls.
                if (_confiavel) Registrar(Obvevo.Core.Protocol.DeviceId.FromFingerprint(_fingerprint));
            }
            // The ack's trusted flag reflects this session's current trust.
            await canal.SendAsync(_dono.AckDe(envelope, _confiavel), ct);
        }

        /// <summary>
        /// The channel is closed even when sending the error fails.
        /// </summary>
        private async Task FecharComErroAsync(ControlChannel canal, Envelope envelope, string codigo,
            string motivo, CancellationToken ct)
        {
            _dono.Log?.Invoke($"  {envelope.Type} de {_nome} recusado: {codigo} — {motivo}");
            try { await canal.SendAsync(Envelope.Error(codigo, motivo, false, envelope.Id), ct); }
            finally { canal.Close(); }
        }

        /// <summary>
        /// A resposta do aparelho ao convite de screen ou o aviso de cabo, na sessão pareada:
        /// cada um vira o seu evento; um convite recusado é revogado.
        /// </summary>
        private async Task ScreenControleAsync(ControlChannel canal, Envelope envelope, CancellationToken ct)
        {
            // Only registered sessions raise these events, because each carries the device id.
            var dono = DeviceId;
            if (dono == null)
            {
                _dono.Log?.Invoke($"  {envelope.Type} antes do hello — ignorado");
                return;
            }
            try
            {
                if (envelope.Type == "screen.invite_response")
                {
                    var resposta = ScreenInviteResponsePayload.FromJson(envelope.PayloadElement());
                    // A declined invite whose id parses as a Guid is revoked for this device, so
                    // its token can no longer open a screen channel.
                    if (!resposta.Accepted && Guid.TryParse(resposta.ScreenId, out var idFinda))
                        _dono._convitesScreen.Revoke(idFinda, dono);
                    _dono.ScreenInviteResponded?.Invoke(dono, resposta);
                }
                else
                {
                    // The hint is parsed only to reject malformed input; the event carries nothing
                    // but the device id.
                    ScreenCableHintPayload.FromJson(envelope.PayloadElement());
                    _dono.ScreenCableHintReceived?.Invoke(dono);
                }
            }
            catch (StrictJsonException e)
            {
                _dono.Log?.Invoke($"  {envelope.Type} ilegível: {e.Message}");
                await canal.SendAsync(Envelope.Error("malformed",
                    $"{envelope.Type} ilegível", false, envelope.Id), ct);
            }
        }

        /// <summary>
        /// O texto que veio no canal de controle — o push espontâneo ou a resposta do nosso
        /// pedido, pela mesma moldura. Entrega ao assinante sem escrever na área de
        /// transferência de ninguém.
        /// </summary>
        private void ClipboardRecebido(Envelope envelope)
        {
            // Requires a registered session, a text field and a ClipboardReceived subscriber; each
            // missing piece is logged and the message is dropped.
            var dono = DeviceId;
            if (dono == null)
            {
                _dono.Log?.Invoke($"  {envelope.Type} antes do hello — ignorado");
                return;
            }
            var texto = envelope.Field("text");
            if (texto == null)
            {
                _dono.Log?.Invoke(envelope.Type == "clipboard.response"
                    ? $"  clipboard.response de {_nome} sem texto: {envelope.Field("reason") ?? "?"}"
                    : $"  clipboard.push de {_nome} sem texto — ignorado");
                return;
            }
            var assinante = _dono.ClipboardReceived;
            if (assinante == null)
            {
                _dono.Log?.Invoke($"  {envelope.Type} de {_nome} ignorado (sem tratador de clipboard)");
                return;
            }
            // The truncated flag counts only when it is exactly true.
            assinante(new ClipboardReceivedEvent(
                dono, _nome, texto, envelope.Flag("truncated") == true));
        }

        /// <summary>
        /// O pedido do texto da área de transferência deste computador. Sem assinante, a
        /// resposta é <c>unavailable</c>; com ele, responde quem o recebeu.
        /// </summary>
        private async Task ClipboardPedidoAsync(ControlChannel canal, Envelope envelope, CancellationToken ct)
        {
            // Needs a registered session and a clipboardId; without them the request is dropped
            // and nothing is answered.
            var dono = DeviceId;
            if (dono == null)
            {
                _dono.Log?.Invoke($"  {envelope.Type} antes do hello — ignorado");
                return;
            }
            var id = envelope.Field("clipboardId");
            if (id == null)
            {
                _dono.Log?.Invoke($"  clipboard.request de {_nome} sem clipboardId — ignorado");
                return;
            }
            var assinante = _dono.ClipboardRequested;
            if (assinante == null)
            {
                // Without a subscriber the peer still receives a clipboard.response, with reason
                // "unavailable" and no text.
                await ResponderPedido(null, "unavailable");
                return;
            }
            // Both callbacks answer through ResponderPedido without awaiting it, so the subscriber
            // can reply from any thread.
            assinante(new PendingClipboardRequest(
                dono, _nome,
                texto => _ = ResponderPedido(texto, null),
                motivo => _ = ResponderPedido(null, motivo)));

            // Answers as a clipboard.response replying to the request's id and echoing
            // clipboardId; absent text or reason go out as JSON nulls. A send failure is logged,
            // not thrown back to the subscriber.
            async Task ResponderPedido(string? texto, string? motivo)
            {
                // Text is cut with the same 262144 limit used for pushes; with no text the flag is
                // false.
                var (cortado, truncado) = texto != null
                    ? ClipboardText.FormaDoFio(texto, 262144)
                    : ((string?)null, false);
                var carga = new JsonObject
                {
                    ["clipboardId"] = id, ["text"] = cortado,
                    ["truncated"] = truncado, ["reason"] = motivo,
                };
                try
                {
                    await canal.SendAsync(new Envelope
                    {
                        Type = "clipboard.response", ReplyTo = envelope.Id, Payload = carga,
                    }, ct);
                    _dono.Log?.Invoke(cortado != null
                        ? $"  clipboard.request de {_nome} respondido: {Encoding.UTF8.GetByteCount(cortado)} bytes" + (truncado ? " (cortado)" : "")
                        : $"  clipboard.request de {_nome} respondido: {motivo}");
                }
                catch (Exception e)
                {
                    _dono.Log?.Invoke($"  clipboard.response para {_nome} não saiu: {e.Message}");
                }
            }
        }

        /// <summary>
        /// The invitation path: in order it checks that the pairing window is open, that
        /// fingerprint and proof decode to 32 bytes, that the embedded fingerprint equals the
        /// connection's and the declared deviceId matches it, and that the proof verifies. Only
        /// after all of these is the peer stored and trusted, with no confirmation asked of the
        /// user.
        /// </summary>
        private async Task PareamentoAsync(ControlChannel canal, Envelope envelope, CancellationToken ct)
        {
            _dono.Log?.Invoke($"  pair.request de {_nome}");

            var convite = _dono.Invitation;
            // No invitation, or an expired one, is refused as window_closed before anything else
            // is read.
            if (convite == null || convite.IsExpired())
            {
                await Recusar("window_closed");
                return;
            }

            var fingerprint = ControlServer.Decodificar(envelope.Field("fingerprint"));
            var prova = ControlServer.Decodificar(envelope.Field("proof"));
            if (fingerprint == null || prova == null)
            {
                await Recusar("invalid_proof");
                return;
            }

            // O fingerprint veio dentro do pacote: tem de ser o MESMO da conexão, e o
            // deviceId declarado tem de ser o derivado do certificado.
            if (!fingerprint.AsSpan().SequenceEqual(_fingerprint)
                || !ScreenChannelPolicy.DeclaredDeviceIdMatches(envelope.Field("deviceId"), _fingerprint))
            {
                await Recusar("invalid_proof");
                return;
            }
            // The proof is checked against the invitation token together with this desktop's
            // fingerprint and the peer's connection fingerprint.
            if (!PairingProof.Verify(prova, convite.Token, _dono._identidade.Fingerprint, _fingerprint))
            {
                await Recusar("invalid_proof");
                return;
            }

            // The stored peer gets the device id derived from the certificate, the fingerprint as
            // lowercase hex, the session's name, the declared platform or "unknown", and the
            // current UTC time.
            var peer = new TrustedPeer(Obvevo.Core.Protocol.DeviceId.FromFingerprint(_fingerprint),
                Convert.ToHexStringLower(_fingerprint), _nome,
                envelope.Field("platform") ?? "unknown", DateTimeOffset.UtcNow);
            _dono._confianca.Add(peer);
            _dono.Invitation = null;            // janela de pareamento é de uso único
            // This same session now accepts the trust-guarded messages.
            _confiavel = true;
            await canal.SendAsync(Envelope.Create("pair.result", new
            {
                accepted = true,
                deviceId = _dono._identidade.DeviceId,
                displayName = _dono._ajustes.DisplayName,
                platform = "windows",
                appVersion = ControlServer.AppVersion,
                capabilities = _dono.Capabilities,
            }, replyTo: envelope.Id), ct);
            _dono.Log?.Invoke($"*** pareado com {peer.DeviceId} ***");
            _dono.Paired?.Invoke(new PairedEvent(peer));

            // Every refusal is a pair.result with accepted false and the reason, replying to the
            // request's id.
            async Task Recusar(string motivo)
            {
                _dono.Log?.Invoke($"  pareamento recusado: {motivo}");
                await canal.SendAsync(Envelope.Create("pair.result",
                    new { accepted = false, reason = motivo }, replyTo: envelope.Id), ct);
            }
        }

        /// <summary>
        /// The path without an invitation: the fingerprint checks match pair.request, but trust is
        /// granted only when the user accepts the comparison code shown through PairRequested.
        /// </summary>
        private async Task ConviteAsync(ControlChannel canal, Envelope envelope, CancellationToken ct)
        {
            // The invite's display name, or "computador", becomes the session's name.
            _nome = envelope.Field("displayName") ?? "computador";
            _dono.Log?.Invoke($"  pair.invite de {_nome}");

            var fingerprint = ControlServer.Decodificar(envelope.Field("fingerprint"));
            if (fingerprint == null)
            {
                await Recusar("invalid_proof");
                return;
            }
            // O fingerprint embutido no pacote tem de ser o do certificado da conexão.
            if (!fingerprint.AsSpan().SequenceEqual(_fingerprint)
                || !ScreenChannelPolicy.DeclaredDeviceIdMatches(envelope.Field("deviceId"), _fingerprint))
            {
                await Recusar("invalid_proof");
                return;
            }

            // Only one confirmation can be pending at a time. Another pair.invite meanwhile is
            // refused as rejected_by_user. The flag clears when the pending request is
            // accepted or declined, or when its session ends.
            if (_dono._pedidoAberto)
            {
                // While any session holds a pending confirmation, further invites are refused at
                // once.
                await Recusar("rejected_by_user");
                return;
            }

            // O número que os dois aparelhos mostram para a pessoa comparar.
            var code = PairingCode.Compute(_dono._identidade.Fingerprint, _fingerprint);
            // Without a subscriber the invite is refused and the pending flag is never set.
            var assinante = _dono.PairRequested;
            if (assinante == null)
            {
                await Recusar("rejected_by_user");
                return;
            }
            // Both flags are set before the event is raised, so a second invite arriving during
            // the callback is already refused.
            _dono._pedidoAberto = true;
            _pedidoMeu = true;
            // The request carries the derived device id, name, platform, hex fingerprint and code;
            // accept and decline run their work without awaiting it.
            assinante(new PendingPairRequest(
                Obvevo.Core.Protocol.DeviceId.FromFingerprint(_fingerprint), _nome, envelope.Field("platform") ?? "unknown",
                Convert.ToHexStringLower(_fingerprint), code,
                () => _ = ParearAsync(),
                () => { SoltarPedido(); _ = Recusar("rejected_by_user"); }));

            // Só libera a sessão quando a pessoa aceitar na tela: quem nunca chamar Accept
            // nunca fica pareado.
            async Task ParearAsync()
            {
                // Stores the peer, trusts the session and releases the pending flag before
                // answering; unlike pair.request, no invitation is checked or cleared here.
                var peer = new TrustedPeer(Obvevo.Core.Protocol.DeviceId.FromFingerprint(_fingerprint),
                    Convert.ToHexStringLower(_fingerprint), _nome,
                    envelope.Field("platform") ?? "unknown", DateTimeOffset.UtcNow);
                _dono._confianca.Add(peer);
                _confiavel = true;
                SoltarPedido();
                await canal.SendAsync(Envelope.Create("pair.result", new
                {
                    accepted = true,
                    deviceId = _dono._identidade.DeviceId,
                    displayName = _dono._ajustes.DisplayName,
                    platform = "windows",
                    appVersion = ControlServer.AppVersion,
                    capabilities = _dono.Capabilities,
                }, replyTo: envelope.Id), ct);
                _dono.Log?.Invoke($"*** pareado com {peer.DeviceId} (sem QR) ***");
                _dono.Paired?.Invoke(new PairedEvent(peer));
            }

            async Task Recusar(string motivo)
            {
                _dono.Log?.Invoke($"  convite recusado: {motivo}");
                await canal.SendAsync(Envelope.Create("pair.result",
                    new { accepted = false, reason = motivo }, replyTo: envelope.Id), ct);
            }
        }

        /// <summary>
        /// Validates the offer, checks disk space, creates the IncomingTransfer, then accepts at
        /// once with AutoAccept or raises OfferReceived for a decision.
        /// </summary>
        private async Task OfertaAsync(ControlChannel canal, Envelope envelope, CancellationToken ct)
        {
            var id = envelope.Field("transferId");
            // Without a transferId there is nothing to reply to, so the offer is only logged.
            if (id == null) { _dono.Log?.Invoke("  transfer.offer sem transferId"); return; }

            // An offer with no named file is refused as unsupported.
            var arquivos = LerArquivos(envelope);
            if (arquivos.Count == 0)
            {
                await ResponderAsync(canal, envelope, id, false, "unsupported", null, ct);
                return;
            }
            // More than 1000 files, for example 1001, is refused as too_many_files.
            if (arquivos.Count > 1000) { await ResponderAsync(canal, envelope, id, false, "too_many_files", null, ct); return; }
            // The declared totalBytes wins when present; otherwise the sizes are summed, so files
            // of 10 and 20 bytes give 30. This total is what the space check uses.
            var total = envelope.Number("totalBytes") ?? arquivos.Sum(a => a.Size);
            var oferta = new TransferOffer(id, _nome, arquivos, total);
            _dono.Log?.Invoke($"  transfer.offer de {_nome}: {arquivos.Count} arquivo(s), {total} bytes");

            // Sem espaço livre, a oferta é recusada antes de o canal de bytes ser liberado.
            if (!TemEspaco(total))
            {
                await ResponderAsync(canal, envelope, id, false, "no_space", null, ct);
                return;
            }

            // Created before any decision; Recusar disposes it if the offer is declined.
            var transferencia = new IncomingTransfer(oferta, _dono._ajustes.DownloadsPath)
            {
                Log = texto => _dono.Log?.Invoke(texto),
                EndPatience = _dono.PacienciaNoFim,
                AoFecharParcial = _dono.AoFecharParcial,
            };

            if (_dono._ajustes.AutoAccept)
            {
                await Aceitar();
                return;
            }
            // With no OfferReceived subscriber nothing answers the offer from here.
            var pendente = new PendingOffer(oferta, () => _ = Aceitar(), motivo => _ = Recusar(motivo));
            _dono.OfferReceived?.Invoke(pendente);

            // Registers the transfer in this session's list and in all three server maps before
            // the accept goes out, then, on a dialed session, starts the download dial without
            // awaiting it.
            async Task Aceitar()
            {
                lock (_minhas) _minhas.Add(id);
                _dono._emCurso[id] = transferencia;
                _dono._remetentes[id] = canal;
                _dono._liberadas[transferencia.BulkToken] = transferencia;   // antes de responder, para o bulk nunca chegar antes
                await ResponderAsync(canal, envelope, id, true, null, transferencia.BulkToken, ct);
                _dono.Log?.Invoke($"  aceita — bulkToken emitido para {id}");
                if (_baixar != null)
                    _ = _baixar(transferencia);
            }
            // Disposes the unused transfer before telling the sender.
            async Task Recusar(string motivo)
            {
                transferencia.Dispose();
                await ResponderAsync(canal, envelope, id, false, motivo, null, ct);
                _dono.Log?.Invoke($"  recusada: {motivo}");
            }
        }

        /// <summary>
        /// An accept carries the transfer id, an empty files map and the bulk token; a decline
        /// carries the reason. Either way it replies to the offer's id.
        /// </summary>
        private static async Task ResponderAsync(ControlChannel canal, Envelope envelope, string transferId,
            bool aceitar, string? motivo, string? bulkToken, CancellationToken ct)
        {
            object resposta = aceitar
                ? new { accept = true, transferId, files = new Dictionary<string, long>(), bulkToken }
                : new { accept = false, transferId, reason = motivo };
            await canal.SendAsync(Envelope.Create("transfer.response", resposta, envelope.Id), ct);
        }

        /// <summary>
        /// A missing or non-array files field gives an empty list; entries without a name are
        /// skipped, a missing size counts as 0, and mimeType and sha256 are optional. A field of
        /// the wrong JSON type makes GetValue throw, which TratarAsync logs.
        /// </summary>
        private static List<OfferedFile> LerArquivos(Envelope envelope)
        {
            var lista = new List<OfferedFile>();
            if (envelope.Payload?["files"] is not JsonArray arquivos)
                return lista;
            foreach (var node in arquivos)
            {
                var nome = node?["name"]?.GetValue<string>();
                if (string.IsNullOrEmpty(nome)) continue;
                lista.Add(new OfferedFile(nome,
                    node?["size"]?.GetValue<long>() ?? 0,
                    node?["mimeType"]?.GetValue<string>(),
                    node?["sha256"]?.GetValue<string>()));
            }
            return lista;
        }

        /// <summary>Grava um quadro de bytes da transferência ligada a esta sessão.</summary>
        public void TratarBulk(byte[] payload)
        {
            // Read once into a local so a concurrent failure clearing the field cannot change it
            // mid-call.
            var transferencia = _bulk;
            if (transferencia == null)
            {
                if (!_bulkEncerrado)
                    _dono.Log?.Invoke("  frame bulk num canal que não é bulk — descartado");
                return;
            }
            try
            {
                // Each chunk is decoded and written; the progress event always names the first
                // offered file. A receipt comes back when a file has been finished.
                var recibo = transferencia.Write(Transfer.DecodeBulkChunk(payload));
                var oferta = transferencia.Offer;
                _dono.TransferProgress?.Invoke(new TransferProgressEvent(
                    oferta.TransferId, oferta.PeerName, transferencia.BytesReceived,
                    oferta.TotalBytes, oferta.Files[0].Name));
                if (recibo != null)
                    Registrar(transferencia, recibo);
            }
            catch (Exception e)
            {
                // A decode or write error fails the whole transfer with the default io_error
                // reason.
                Falhar(transferencia, "bulk", e);
            }
        }

        /// <summary>
        /// Handles the sender's end of one file. Unknown or finished transfer ids are logged and
        /// ignored, and a missing fileIndex counts as 0.
        /// </summary>
        private void Concluir(Envelope envelope)
        {
            var id = envelope.Field("transferId");
            if (id == null || !_dono._emCurso.TryGetValue(id, out var transferencia))
            {
                _dono.Log?.Invoke($"  transfer.complete de {id ?? "(sem id)"} sem transferência em curso");
                return;
            }
            var indice = (int)(envelope.Number("fileIndex") ?? 0);
            try
            {
                // A null receipt means the bytes of that file have not all arrived; the log shows
                // how many did, with -1 as the size when the index lies outside the offer.
                var recibo = transferencia.Complete(indice, envelope.Field("sha256"));
                if (recibo == null)
                {
                    var arquivo = transferencia.Offer.Files.ElementAtOrDefault(indice);
                    _dono.Log?.Invoke($"  transfer.complete[{indice}] chegou antes dos bytes: " +
                                   $"{transferencia.Recebidos(indice)} de {arquivo?.Size ?? -1}");
                    return;
                }
                Registrar(transferencia, recibo);
            }
            catch (Exception e) { Falhar(transferencia, $"transfer.complete[{indice}]", e); }
        }

        /// <summary>
        /// Turns a finished file into either a failure, on a hash mismatch, or, once every file has
        /// its receipt, the TransferFinished event followed by discarding the transfer.
        /// </summary>
        private void Registrar(IncomingTransfer transferencia, FileReceipt recibo)
        {
            var id = transferencia.Offer.TransferId;
            _dono.Log?.Invoke(recibo.Outcome == FileOutcome.ChecksumMismatch
                ? $"  {recibo.SavedAs}: HASH NÃO CONFERE — descartado"
                : $"  {recibo.SavedAs}: {recibo.Bytes} bytes, {recibo.Outcome}");

            // Um arquivo que não bateu aborta a transferência inteira: aceitar parcial
            // escondido seria sucesso aparente com arquivo corrompido. O remetente recebe
            // o cancelamento.
            if (recibo.Outcome == FileOutcome.ChecksumMismatch)
            {
                Falhar(transferencia, $"conferência de {recibo.SavedAs}",
                    new TransferException($"o hash de {recibo.SavedAs} não confere"),
                    "checksum_mismatch");
                return;
            }
            // Null while some file is still pending.
            var recibos = transferencia.TakeFinalReceipts();
            if (recibos == null) return; // ainda há arquivos pendentes
            _dono.TransferFinished?.Invoke(new TransferFinishedEvent(id, transferencia.Offer.PeerName, recibos));
            Descartar(transferencia);
        }

        /// <summary>
        /// Encerra a transferência que falhou e avisa o remetente: <c>transfer.cancel</c> pelo
        /// controle e <c>session.error</c> pelo canal de bytes, que então fecha.
        /// </summary>
        private void Falhar(IncomingTransfer transferencia, string onde, Exception erro,
            string motivo = "io_error")
        {
            // Detaches the transfer from this session if it is the bound one and takes its byte
            // channel for the notice. If the transfer is no longer in progress, it is only
            // disposed and the byte channel refused with a generic text. Otherwise it is
            // discarded, TransferFailed is raised and the sender is notified on both channels.
            var id = transferencia.Offer.TransferId;
            var emCurso = _dono._emCurso.ContainsKey(id);
            _dono._remetentes.TryGetValue(id, out var controle);
            ControlChannel? bulk = null;
            if (ReferenceEquals(_bulk, transferencia))
            {
                _bulk = null;
                _bulkEncerrado = true;
                bulk = _canalBulk;
            }
            if (!emCurso)
            {
                _dono.Log?.Invoke($"  {onde} de {id} depois do fim: {erro.Message}");
                transferencia.Dispose();
                if (bulk != null)
                    _ = RecusarBytesAsync(bulk, id, null);
                return;
            }
            _dono.Log?.Invoke($"  {onde} de {id} FALHOU: {erro.GetType().Name}: {erro.Message}");
            Descartar(transferencia);
            // A FileEndException with a known cause is reported by that cause, so a locked file
            // raises TransferFailed with "file_locked" instead of "io_error"; the sender's cancel
            // keeps the reason and carries the cause in its detail.
            var causa = erro is FileEndException fim ? ControlServer.CausaDoFim(fim.Failure) : null;
            _dono.TransferFailed?.Invoke(id, causa ?? motivo);
            var detalhe = causa == null ? erro.Message : $"{causa}: {erro.Message}";
            // The detail is capped at 512 characters; a 600-character message keeps only its first
            // 512.
            if (detalhe.Length > 512)
                detalhe = detalhe.Substring(0, 512);
            _ = AvisarRemetenteAsync(controle, bulk, id, motivo, detalhe);
        }

        /// <summary>
        /// The control-channel notice goes first, bounded at five seconds or shutdown, and only
        /// then is the byte channel refused and closed.
        /// </summary>
        private async Task AvisarRemetenteAsync(ControlChannel? controle, ControlChannel? bulk, string id,
            string motivo, string detalhe)
        {
            if (controle != null)
            {
                try
                {
                    await AvisarPeloControleAsync(controle, id, motivo, detalhe)
                        .WaitAsync(TimeSpan.FromSeconds(5), _dono._parar.Token);
                }
                catch (Exception e)
                {
                    _dono.Log?.Invoke($"  o aviso a {id} pelo controle não saiu a tempo: {e.Message}");
                }
            }
            if (bulk != null)
                await RecusarBytesAsync(bulk, id, motivo);
        }

        private async Task RecusarBytesAsync(ControlChannel canal, string id, string? motivo)
        {
            // With no reason given the sender is told the transfer was already ended.
            var texto = motivo ?? "esta transferência já foi encerrada";
            try
            {
                // The byte channel is closed in the finally whether or not this error could be
                // sent.
                await canal.SendAsync(Envelope.Error("internal", texto, false, null), _dono._parar.Token);
                _dono.Log?.Invoke($"  session.error enviado pelo canal de bytes de {id}; fechando-o");
            }
            catch (Exception e)
            {
                _dono.Log?.Invoke($"  não foi possível avisar pelo canal de bytes de {id}: {e.Message}");
            }
            finally { canal.Close(); }
        }

        private async Task AvisarPeloControleAsync(ControlChannel canal, string id, string motivo, string detalhe)
        {
            try
            {
                await canal.SendAsync(Envelope.Create("transfer.cancel", new
                {
                    transferId = id,
                    reason = motivo,
                    detail = detalhe,
                }), _dono._parar.Token);
                _dono.Log?.Invoke($"  transfer.cancel ({motivo}) enviado ao remetente de {id}");
            }
            catch (Exception e)
            {
                _dono.Log?.Invoke($"  não foi possível avisar o remetente de {id}: {e.Message}");
            }
        }

        /// <summary>
        /// An unknown or already finished transfer id is ignored; a missing reason is reported as
        /// "user".
        /// </summary>
        private void Cancelar(Envelope envelope)
        {
            var id = envelope.Field("transferId");
            if (id == null || !_dono._emCurso.TryGetValue(id, out var transferencia))
                return;
            var motivo = envelope.Field("reason") ?? "user";
            _dono.Log?.Invoke($"  {id} cancelada pelo remetente: {motivo}");
            Descartar(transferencia);
            _dono.TransferFailed?.Invoke(id, motivo);
        }

        /// <summary>
        /// Removes the transfer from the three server maps and this session's list, then disposes
        /// it; absent entries are simply skipped.
        /// </summary>
        private void Descartar(IncomingTransfer transferencia)
        {
            _dono._liberadas.TryRemove(transferencia.BulkToken, out _);
            _dono._emCurso.TryRemove(transferencia.Offer.TransferId, out _);
            _dono._remetentes.TryRemove(transferencia.Offer.TransferId, out _);
            lock (_minhas) _minhas.Remove(transferencia.Offer.TransferId);
            transferencia.Dispose();
        }

        private void SoltarPedido()
        {
            // A session that never set the pending flag leaves it untouched, so ending one session
            // cannot release another's request.
            if (!_pedidoMeu) return;
            _pedidoMeu = false;
            _dono._pedidoAberto = false;
        }

        /// <summary>
        /// Runs when the session's connection ends. It releases this session's pending pair
        /// request, ends the bound transfer, unregisters the session, and fails as disconnected
        /// every transfer it accepted that is still open.
        /// </summary>
        public void Encerrar(Exception? semCanal = null)
        {
            SoltarPedido();
            var transferencia = _bulk;
            _bulk = null;
            if (transferencia != null)
            {
                // A recorded channel failure on a transfer still in progress fails it as
                // disconnected; otherwise BulkFechou decides from the byte count.
                if (semCanal != null && _dono._emCurso.ContainsKey(transferencia.Offer.TransferId))
                    Falhar(transferencia, "canal de descida", semCanal, "disconnected");
                else
                    BulkFechou(transferencia);
            }
            // Removes the entry only while it still points at this session, so a newer session for
            // the same device stays registered.
            if (DeviceId != null && _dono._sessoes.TryRemove(new KeyValuePair<string, Sessao>(DeviceId, this)))
                _dono.PeersChanged?.Invoke();
            string[] minhas;
            // A snapshot is taken under the lock because Descartar removes ids from the same set
            // inside the loop.
            lock (_minhas) minhas = _minhas.ToArray();
            foreach (var id in minhas)
            {
                if (_dono._emCurso.TryGetValue(id, out var aberta))
                {
                    Descartar(aberta);
                    _dono.TransferFailed?.Invoke(id, "disconnected");
                }
            }
        }

        /// <summary>
        /// A closed byte channel is a failure only when fewer bytes arrived than the offered sizes
        /// add up to: with files of 100 and 50 bytes, 120 received fails as disconnected, while 150
        /// is left for transfer.complete to finish.
        /// </summary>
        private void BulkFechou(IncomingTransfer transferencia)
        {
            if (!_dono._emCurso.ContainsKey(transferencia.Offer.TransferId))
                return;
            var total = transferencia.Offer.Files.Sum(a => a.Size);
            var recebidos = transferencia.BytesReceived;
            if (recebidos >= total)
                return;
            Falhar(transferencia, "canal bulk",
                new IOException($"o canal de bytes fechou com {recebidos} de {total} bytes"), "disconnected");
        }

        // ── espaço em disco ───────────────────────────────────────────────────
        // Folga de 64 MiB além do tamanho anunciado; sem raiz legível, não bloqueia.
        private bool TemEspaco(long bytes)
        {
            try
            {
                // The free space is measured on the drive that holds the full download path; an
                // empty root skips the check.
                var raiz = Path.GetPathRoot(Path.GetFullPath(_dono._ajustes.DownloadsPath)) ?? string.Empty;
                if (raiz.Length == 0)
                    return true;
                // Requires 64 MiB beyond the offer, so a 1 GiB offer needs more than 1 GiB plus 64
                // MiB free.
                return new DriveInfo(raiz).AvailableFreeSpace > bytes + 64L * 1024 * 1024;
            }
            catch (Exception e) when (e is IOException or ArgumentException)
            {
                // An unreadable path or drive lets the offer through.
                return true;
            }
        }
    }
}
