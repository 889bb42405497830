using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Obvevo.Core.Screen.Api;
using Obvevo.Core.Screen.Protocol;
using Obvevo.Core.Identity;

namespace Obvevo.Screen.Sessao;

/// <summary>A sessão do <c>screen.*</c>, do <c>screen.hello</c> até o <c>screen.bye</c>. Uma por tablet.</summary>
public sealed class Sessao
{
    private readonly ICanalDeTela _canal;
    private readonly GanchosDaSessao _ganchos;
    private readonly EstadoDoToque _toque;
    private readonly IInputInjector _injetor;
    private readonly Func<PixelRect> _areaVirtual;
    private readonly TimeProvider _tempo;
    private readonly PrazosDaSessao _prazos;
    private readonly RegistroDoScreen _registro;
    private readonly string? _pastaCsv;

    // Um cadeado só para o estado que vem de threads diferentes: o leitor da rede, os timers e a captura.
    // Nada aqui espera enquanto o segura. As chamadas que esperam (o codificador de vídeo, o canal) ficam
    // fora dele.
    private readonly Lock _trava = new();
    private EstadoDaSessao _estado;

    // Serializa a entrega de quadros ao conversor e ao codificador.
    private readonly Lock _trilhoDeEntrega = new();

    private ScreenHelloPayload? _hello;
    private ScreenMode? _modo;
    private int _numero;

    private TelaAberta? _tela;
    private Telemetria? _tel;
    private MotivoDeFim _motivo;

    // Quando o primeiro quadro saiu para o tablet.
    private long _tInicioTransmissao;

    private ScreenStatePayload? _ultimoEstadoEnviado;

    // A captura avisou área segura ou sessão bloqueada: o toque não é injetado.
    private bool _autorizada;
    private bool _areaSegura;

    // O nome de exibição da sessão: começa no nome do par no registro e muda com Renomear e
    // AdotarNomeDaAbertura. O campo `peer` fica intacto.
    private string _nome;
    private bool _renomeada;

    private readonly CancellationTokenSource _encerrou = new();
    private readonly TaskCompletionSource _fim = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>O relógio do tablet, ajustado pelos pongs.</summary>
    public RelogioRemoto Relogio { get; } = new();

    // O frame_id do próximo quadro codificado.
    private uint _proximoFrameId;

    private bool _idrPendente = true; // O primeiro frame de toda sessão tem que ser um IDR.
    private bool _idrEmVoo;           // Já foi pedido e ainda não saiu do codificador.
    private bool _refrescado = true;  // Já houve um refresco desde o último quadro novo.
    private long _ultimoTCapEntregue; // O maior tCap já entregue ao codificador.

    // Quando chegou o último quadro novo da captura.
    private long _tUltimoQuadroNovo;

    // Quando o último quadro entrou no codificador.
    private long _tUltimaEntrega;

    private bool _temImagem;
    private RitmoDaTela? _ritmo;

    // Marcas de qual pedido pôs um quadro em voo pela fonte (refresco ou repetição), para um pulso não
    // apanhar a vez do outro.
    private int _refrescoPedido;
    private int _repeticaoPedida;

    private bool _quadroRetido;
    private bool _exibiu;
    private bool _desistiuDeRepetir;
    private long _tUltimoKey;
    private int _repeticoes;

    private ITimer? _timerPing;
    private ITimer? _timerHello;
    private ITimer? _timerPreparo;
    private ITimer? _timerRefresco;
    private ITimer? _timerSegundo;

    public Sessao(int id, TrustedPeer peer, ScreenTransportKind transporte, int? portaLoopback,
        ScreenAuthorization autorizacao, IReadOnlyList<string> capabilities, ICanalDeTela canal,
        GanchosDaSessao ganchos, EstadoDoToque toque, IInputInjector injetor, Func<PixelRect> areaVirtual,
        TimeProvider tempo, PrazosDaSessao prazos, RegistroDoScreen registro, string? pastaCsv = null)
    {
        Id = id; Peer = peer; _nome = peer.DisplayName; Transporte = transporte; PortaLoopback = portaLoopback;
        Autorizacao = autorizacao; Capabilities = capabilities; _canal = canal; _ganchos = ganchos;
        _toque = toque; _injetor = injetor; _areaVirtual = areaVirtual; _tempo = tempo;
        _prazos = prazos; _registro = registro; _pastaCsv = pastaCsv;
    }

    public int Id { get; }

    /// <summary>O par do registro: deviceId, nome de fábrica e o estado de confiança. Imutável, abre a sessão.</summary>
    public TrustedPeer Peer { get; }

    /// <summary>O <c>deviceId</c> do tablet.</summary>
    public string DeviceId => Peer.DeviceId;

    /// <summary>O nome de exibição desta sessão.</summary>
    public string Nome { get { using var _ = _trava.EnterScope(); return _nome; } }

    /// <summary>O patrão renomeou a sessão: passa a valer e o nome do hello não o sobrescreve depois. True se mudou o que aparece.</summary>
    public bool Renomear(string nome)
    {
        using var _ = _trava.EnterScope();
        _renomeada = true;
        // The rename sticks even when the name is unchanged. A later hello name is then never
        // adopted.
        if (_nome == nome) return false;
        _nome = nome;
        return true;
    }

    /// <summary>Adota o nome que o tablet mandou no hello, se o patrão não escolheu um nome próprio. True se mudou o que aparece.</summary>
    internal bool AdotarNomeDaAbertura(string nome)
    {
        using var _ = _trava.EnterScope();
        if (_renomeada || _nome == nome) return false;
        _nome = nome;
        return true;
    }

    public ScreenTransportKind Transporte { get; }
    public int? PortaLoopback { get; }
    public ScreenAuthorization Autorizacao { get; }
    public IReadOnlyList<string> Capabilities { get; }

    /// <summary>Dispara quando a sessão acabou.</summary>
    public CancellationToken Encerrou => _encerrou.Token;

    /// <summary>Completa quando <see cref="Encerrar"/> termina de rodar os ganchos.</summary>
    public Task Fim => _fim.Task;

    /// <summary>O estado desta sessão hoje, lido no mesmo cadeado em que é escrito.</summary>
    public EstadoDaSessao Estado { get { using var _ = _trava.EnterScope(); return _estado; } }

    /// <summary>True quando a sessão já começou a fechar.</summary>
    public bool EstaEncerrando => Estado == EstadoDaSessao.Encerrando;

    public ScreenHelloPayload? Hello { get { using var _ = _trava.EnterScope(); return _hello; } }

    /// <summary>O modo em que a sessão está de fato: o do screen.session, ou o pedido no hello.</summary>
    public ScreenMode? Modo { get { using var _ = _trava.EnterScope(); return _modo ?? _hello?.Mode; } }
    public MotivoDeFim Motivo { get { using var _ = _trava.EnterScope(); return _motivo; } }
    public bool Autorizada { get { using var _ = _trava.EnterScope(); return _autorizada; } }

    /// <summary>A aba em que o vídeo está aberto, se houver.</summary>
    public TelaAberta? Tela { get { using var _ = _trava.EnterScope(); return _tela; } }

    public TotaisDaSessao? Totais { get { using var _ = _trava.EnterScope(); return _tel?.Totais; } }
    /// <summary>
    /// With neither a session mode nor a hello, Debug is reported.
    /// </summary>
    public ScreenSessionInfo Info { get { using var _ = _trava.EnterScope(); return new(Peer.DeviceId, _nome, Transporte, _modo ?? _hello?.Mode ?? ScreenMode.Debug); } }

    public void Iniciar()
    {
        // A thread do canal pode gravar _estado = Encerrando ao fechar: depois de criar os timers confere o
        // estado outra vez e, encerrando, descarta em lugar de guardar.
        _canal.Iniciar(Receber, CanalTerminou);
        // A due time of zero makes the first ping, and the first traffic check, happen at once.
        var pingTimer = _tempo.CreateTimer(_ => Batida(), null, TimeSpan.Zero, _prazos.Ping);
        var helloTimer = _tempo.CreateTimer(_ =>
        {
            if (Estado == EstadoDaSessao.Aberta) Encerrar(new MotivoDeFim.SemHello(),
                new ScreenBye(ScreenByeCode.Timeout, $"sem screen.hello em {_prazos.SemHello.TotalSeconds:0} s"));
        }, null, _prazos.SemHello, Timeout.InfiniteTimeSpan);

        bool jaEncerrando;
        using (_trava.EnterScope())
        {
            jaEncerrando = _estado == EstadoDaSessao.Encerrando;
            if (!jaEncerrando)
            {
                _timerPing = pingTimer;
                _timerHello = helloTimer;
            }
        }
        if (jaEncerrando) { pingTimer.Dispose(); helloTimer.Dispose(); }
    }

    private void Batida()
    {
        if (EstaEncerrando) return;
        // SemTrafego is turned into nanoseconds through whole milliseconds: 10 s becomes 10000 ms,
        // then 10000000000 ns. Fractions of a millisecond are dropped.
        if (_tempo.Ns() - _canal.UltimaLeitura > (long)_prazos.SemTrafego.TotalMilliseconds * 1000000)
        {
            Encerrar(new MotivoDeFim.SemTrafego(), new ScreenBye(ScreenByeCode.Timeout,
                $"sem tráfego em {_prazos.SemTrafego.TotalSeconds:0} s"));
            return;
        }
        _canal.Enviar(ScreenFrameType.Ping, ScreenPing.Encode(_tempo.Ns()), guardaBackpressure: true);
    }

    // ------------------------------------------------------------------ chegada

    private void Receber(ScreenWireItem item, long tLido)
    {
        // Any wire item that is not a frame is ignored.
        if (item is not ScreenWireItem.Frame quadro) return;
        // Only ScreenFramingException is swallowed, which drops that message and keeps the session
        // open.
        try
        {
            switch (quadro.Type)
            {
                case ScreenFrameType.Pong:
                    var pong = ScreenPong.Decode(quadro.Payload);
                    Relogio.Adicionar(pong.T1, pong.T2, pong.T3, tLido);
                    break;

                case ScreenFrameType.FrameStats:
                    Telemetria? tel;
                    using (_trava.EnterScope()) tel = _tel;
                    // A primeira contagem de exibidos marca o primeiro quadro exibido no tablet.
                    if (tel is not null && tel.ReceberStats(ScreenFrameStats.Decode(quadro.Payload)))
                        MarcarExibido(tel);
                    break;
                // If an IDR is already in flight, its key unit clears this request too, so no
                // second IDR is forced.
                case ScreenFrameType.RequestIdr:
                    // O tablet pediu um IDR: sai no próximo quadro entregue.
                    using (_trava.EnterScope()) _idrPendente = true;
                    break;

                case ScreenFrameType.Bye:
                    var byeRecebido = ScreenBye.Decode(quadro.Payload);
                    Encerrar(new MotivoDeFim.ByeRecebido(byeRecebido.Code), null);
                    break;

                case ScreenFrameType.Input:
                    ReceberToque(ScreenInputEvent.Decode(quadro.Payload), tLido);
                    break;

                case ScreenFrameType.Json:
                    ReceberJson(quadro.Payload);
                    break;

                case ScreenFrameType.CodecConfig:
                case ScreenFrameType.Frame:
                case ScreenFrameType.Ping:
                    // Estes tipos só vão para o tablet, nunca vêm dele.
                    Encerrar(new MotivoDeFim.Protocolo($"0x{quadro.Type:x2} vindo do tablet"),
                        new ScreenBye(ScreenByeCode.ProtocolError, "mensagem fora de ordem"));
                    break;
            }
        }
        catch (ScreenFramingException) { /* payload do tipo não bate com o tamanho: descartado */ }
    }

    private void ReceberJson(byte[] payload)
    {
        (string tipo, JsonElement json) envelope;
        try { envelope = EnvelopeDoScreen.Ler(payload); }
        catch (StrictJsonException) { return; } // envelope inválido: descartado, não encerra
        // JSON messages of any other type are ignored without closing the session.
        if (envelope.tipo != "screen.hello") return; // o tablet não tem que mandar mais nada aqui, agora

        bool repetido;
        // Any state other than Aberta means a hello was already accepted or the session is
        // closing. Encerrar is idempotent in the closing case.
        using (_trava.EnterScope()) repetido = _estado != EstadoDaSessao.Aberta;
        if (repetido)
        {
            // Fora do estado Aberta a única JSON válida, o hello, já veio: isso é um protocolo quebrado.
            Encerrar(new MotivoDeFim.Protocolo("screen.hello repetido"),
                new ScreenBye(ScreenByeCode.ProtocolError, "screen.hello repetido"));
            return;
        }

        ScreenHelloPayload hello;
        try { hello = ScreenHelloPayload.FromJson(envelope.json); }
        catch (StrictJsonException e)
        {
            Encerrar(new MotivoDeFim.HelloInvalido(e.Message), new ScreenBye(ScreenByeCode.ProtocolError, $"screen.hello inválido: {e.Message}"));
            return;
        }

        // The hello timer is taken out under the lock and disposed outside it.
        ITimer? timerHello;
        using (_trava.EnterScope())
        {
            if (_estado != EstadoDaSessao.Aberta) return; // a corrida: o timer de hello venceu enquanto o JSON subia
            _hello = hello;
            _estado = EstadoDaSessao.Autorizando;
            timerHello = _timerHello;
            _timerHello = null;
        }
        timerHello?.Dispose();
        _registro.Registrar($"sessao {Id} hello modelo=\"{hello.Model}\" tela={hello.WidthPx}x{hello.HeightPx} " +
                          $"hz={Tempo.F1(hello.RefreshHz)} modo={ScreenWireNames.Of(hello.Mode)} transporte={ScreenWireNames.Of(hello.Transport)} sdk={hello.Sdk}");
        _ganchos.MudouEstado(this);
        _ganchos.RecebeuHello(this, hello);
    }

    private void ReceberToque(ScreenInputEvent e, long tLido)
    {
        bool naSessao, naAreaSegura;
        TelaAberta? tela;
        Telemetria? tel;
        using (_trava.EnterScope()) { naSessao = _estado == EstadoDaSessao.Transmitindo; naAreaSegura = _areaSegura; tela = _tela; tel = _tel; }
        // The display-off check comes before the enabled and blocked checks. A touch then asks for
        // a wake even with input off.
        if (!naSessao || tela is null) return; // o tablet manda antes da hora, ou a aba não está aberta

        // Com a tela local apagada, o toque só pede para acordá-la e não é injetado.
        if (_toque.TelaApagada) { _ganchos.PedirParaAcordar(); return; }

        // Toque desligado, bloqueado ou com a captura em área segura: nada é injetado.
        if (!_toque.Ligado || _toque.Bloqueado || naAreaSegura) return;
        var entrada = new ScreenInput(e, tLido);
        var alvo = new InjectTarget(tela.Chave.Bounds, _areaVirtual());
        _injetor.Inject(ref entrada, ref alvo);
        // O atraso do toque no tablet até aqui, quando o relógio do tablet já está sincronizado.
        if (tel is not null && Relogio.Atual is { } sync && e.TEvt != 0)
            tel.RegistrarToque(Tempo.MsDeNs(_tempo.Ns() - (e.TEvt - sync.Item1)));
    }

    private void CanalTerminou(FimDoCanal fim)
    {
        switch (fim)
        {
            case FimDoCanal.Eof:
                Encerrar(new MotivoDeFim.Eof(), null);
                break;
            case FimDoCanal.Erro e:
                Encerrar(new MotivoDeFim.ErroLeitura(e.Texto), null);
                break;
            case FimDoCanal.Protocolo p:
                Encerrar(new MotivoDeFim.Protocolo(p.Texto), new ScreenBye(ScreenByeCode.ProtocolError, p.Texto));
                break;
            default:
                Encerrar(new MotivoDeFim.ErroLeitura("fechada"), null);
                break;
        }
    }

    // ------------------------------------------------------------------ envio

    public void EnviarJson(string tipo, byte[] payload)
        => _canal.Enviar(ScreenFrameType.Json, EnvelopeDoScreen.Codificar(tipo, payload, _tempo));

    public void EnviarEstado(ScreenStateName nome, string? detalhe = null)
    {
        var estado = new ScreenStatePayload(nome, EstadoDoToqueNoFio(), detalhe);
        using (_trava.EnterScope())
        {
            // A state equal (==) to the last one sent is not sent again. Nothing is sent once
            // closing.
            if (_estado == EstadoDaSessao.Encerrando || _ultimoEstadoEnviado == estado) return;
            _ultimoEstadoEnviado = estado;
        }
        EnviarJson("screen.state", estado.ToJson());
    }

    /// <summary>
    /// Whenever input is off, the reason sent is always Disabled.
    /// </summary>
    public ScreenInputState EstadoDoToqueNoFio() => _toque.Ligado
        ? new ScreenInputState(true) : new ScreenInputState(false, ScreenInputOffReason.Disabled);

    public void AtualizarEstado()
    {
        bool naAreaSegura;
        using (_trava.EnterScope())
        {
            if (_estado != EstadoDaSessao.Transmitindo) return;
            naAreaSegura = _areaSegura;
        }
        // A área segura também prende o toque.
        if (_toque.Bloqueado || naAreaSegura) EnviarEstado(ScreenStateName.MacLocked);
        else if (_toque.TelaApagada) EnviarEstado(ScreenStateName.MacAsleep);
        else EnviarEstado(ScreenStateName.Streaming);
    }

    public void DefinirModo(ScreenMode modo) { using var _ = _trava.EnterScope(); _modo = modo; }

    public void MarcarEstado(EstadoDaSessao e)
    {
        bool passou;
        using (_trava.EnterScope())
        {
            // A transition is ignored once closing, or to the same state. MudouEstado therefore
            // fires only on a real change, and the Preparando timer is armed only on entry.
            passou = _estado != EstadoDaSessao.Encerrando && _estado != e;
            if (passou)
            {
                // Preparando é depois do hello aceito: a captura foi autorizada.
                if (e == EstadoDaSessao.Preparando) _autorizada = true;
                _estado = e;
            }
        }
        if (!passou) return;
        if (e == EstadoDaSessao.Preparando)
        {
            // O timer é criado fora do cadeado, porque ao estourar chama Encerrar, que o toma.
            var preparoTimer = _tempo.CreateTimer(_ =>
            {
                if (Estado == EstadoDaSessao.Preparando)
                    Encerrar(new MotivoDeFim.FalhaNoPreparo("preparando acima do prazo"),
                        new ScreenBye(ScreenByeCode.Internal, "preparando acima do prazo"));
            }, null, _prazos.Preparando, Timeout.InfiniteTimeSpan);
            using (_trava.EnterScope())
            {
                if (_estado == EstadoDaSessao.Encerrando) preparoTimer.Dispose();
                else _timerPreparo = preparoTimer;
            }
        }
        _ganchos.MudouEstado(this);
    }

    // -------------------------------------------------------------- o vídeo

    /// <summary>
    /// Monta a aba: manda o screen.session, liga o codificador e a fonte de quadros e arma o pulso de refresco.
    /// </summary>
    public bool Transmitir(ScreenMode modo, TelaAberta tela, int numero)
    {
        var p = tela.Pedido;
        // A CSV file is opened only when a folder was given. The file is numbered by the
        // transmission number.
        var arquivo = _pastaCsv is null ? null : ArquivoCsv.Abrir(_pastaCsv, numero);
        var t = new Telemetria(p.Fps, Relogio, _tempo, arquivo);
        // Usos above zero means the tab was used before. _temImagem is then true at once, so the
        // pulse may refresh before any new capture arrives.
        bool aCortesia = tela.Usos > 0;
        using (_trava.EnterScope())
        {
            // The telemetry was created outside the lock, so it is disposed here when the session
            // is no longer Preparando.
            if (_estado != EstadoDaSessao.Preparando) { t.Dispose(); return false; } // o tablet fechou o socket no meio do preparo
            _modo = modo; _numero = numero; _tela = tela; _tel = t;
            _idrPendente = true; // o primeiro frame é sempre um IDR, no codificador novo ou reusado
            _temImagem = aCortesia; _ritmo = new RitmoDaTela(p.Fps); _quadroRetido = false;
            _exibiu = false; _desistiuDeRepetir = false; _tUltimoKey = 0; _repeticoes = 0;
            tela.Usos++;
        }
        // Uma aba já usada antes é reaproveitada: o primeiro quadro sai como refresco.
        if (aCortesia) _registro.Registrar(
            $"sessao {Id} reatou a tela em cortesia (IDR no primeiro quadro)");
        EnviarJson("screen.session", new ScreenSessionPayload(ScreenWire.ProtocolVersion, numero, ScreenCodec.H264, ScreenMime.Avc,
            p.Width, p.Height, p.Fps, p.BitrateKbps, modo, ScreenRefresh.Idr, p.Content, EstadoDoToqueNoFio()).ToJson());
        _registro.Registrar($"sessao {Id} n={numero} modo={ScreenWireNames.Of(modo)} alvo={p.Alvo.GdiName} tamanho={p.Width}x{p.Height} " +
                          $"fps={p.Fps} bitrate_kbps={p.BitrateKbps} content={p.Content.W}x{p.Content.H}+{p.Content.X}+{p.Content.Y} " +
                          $"codificador=\"{tela.Video.Codificador.Name}\" hw={(tela.Video.Codificador.IsHardware ? 1 : 0)}");

        var video = tela.Video;
        video.Codificador.Encoded += AoCodificar;
        video.Codificador.Failed += FalhaDoCodificador;
        video.Fonte.FrameArrived += AoChegarQuadro;
        video.Fonte.StateChanged += EventoDaFonte;

        // O pulso de refresco e de repetição, no período de um quadro.
        var periodo = TimeSpan.FromTicks(TimeSpan.TicksPerSecond / Math.Max(1, p.Fps));
        // The period is TicksPerSecond/fps. At 60 fps that is 166666 ticks, about 16.67 ms.
        var refreshTimer = _tempo.CreateTimer(_ => PassoDeRefresco(), null, periodo, periodo);
        bool viva;
        using (_trava.EnterScope())
        {
            viva = _estado is EstadoDaSessao.Preparando or EstadoDaSessao.Transmitindo;
            if (viva) _timerRefresco = refreshTimer;
        }
        // Encerrar may have run before the handlers were attached. Its Desligar would then have
        // removed nothing, so they are removed here.
        if (!viva)
        {
            refreshTimer.Dispose();
            Desligar(tela);
            return true;
        }

        // A reused tab asks for a refresh, which goes out as an IDR. A fresh one repeats the last
        // frame as a new frame, and it becomes an IDR through _idrPendente.
        if (aCortesia) PedirRefresco(); else video.Fonte.RepeatLast();
        return true;
    }

    private void Desligar(TelaAberta tela)
    {
        var v = tela.Video;
        v.Fonte.FrameArrived -= AoChegarQuadro;
        v.Fonte.StateChanged -= EventoDaFonte;
        v.Codificador.Encoded -= AoCodificar;
        v.Codificador.Failed -= FalhaDoCodificador;
    }

    private void EventoDaFonte(FrameSourceEvent e)
    {
        switch (e)
        {
            case FrameSourceEvent.AccessLost:
                _registro.Registrar($"sessao {Id} captura perdeu o acesso (DXGI_ERROR_ACCESS_LOST): recriando");
                break;
            case FrameSourceEvent.Recovered:
                // The capture was recreated, so the next frame must be an IDR. The secure-area
                // block is lifted.
                using (_trava.EnterScope()) { _idrPendente = true; _areaSegura = false; }
                _registro.Registrar($"sessao {Id} captura voltou");
                AtualizarEstado();
                _ganchos.MudouEstado(this);
                break;
            case FrameSourceEvent.SecureDesktop:
                using (_trava.EnterScope()) _areaSegura = true;
                _registro.Registrar($"sessao {Id} área segura ou sessão bloqueada: mac-locked");
                // O toque em andamento é solto aqui, na thread da captura.
                _injetor.ReleaseAll();
                AtualizarEstado();
                _ganchos.MudouEstado(this);
                break;
            case FrameSourceEvent.Failed:
                Encerrar(new MotivoDeFim.FalhaNaCaptura("a captura não voltou"),
                    new ScreenBye(ScreenByeCode.Internal, "captura parou"));
                break;
        }
    }

    /// <summary>A captura está em área segura ou a sessão local está bloqueada.</summary>
    public bool NaAreaSegura { get { using var _ = _trava.EnterScope(); return _areaSegura; } }

    private void FalhaDoCodificador(string texto)
    {
        Encerrar(new MotivoDeFim.FalhaNoPreparo("codificador: " + texto),
            new ScreenBye(ScreenByeCode.Internal, "erro no codificador"));
    }

    // ------------------------------------------------------------- cortesia

    /// <summary>A regra do descarte: o canal do tablet já está bem acima do orçamento, ou o codificador está engasgado.</summary>
    private bool DeveDescartar(Telemetria t, PedidoDeVideo p)
    {
        // The in-flight budget is three frames' worth of bitrate in bytes, with a floor of 128
        // KiB. At 20000 kbps and 30 fps that is 3*20000*1000/8/30 = 250000 bytes. At 8000 kbps and
        // 60 fps it is 50000, so the 131072 floor applies. The encoder counts as stalled above
        // max(4, ceil(fps*0.1)) frames without return: 6 at 60 fps, 4 at 30 fps.
        long orcamento = Math.Max(128 * 1024L, (long)(3.0 * p.BitrateKbps * 1000 / 8 / p.Fps));
        return _canal.EmTransito > orcamento
            || t.SemRetorno() > Math.Max(4, (int)Math.Ceiling(p.Fps * 0.1));
    }

    // ------------------- entrega, refresco e repetição do vídeo -------------------

    /// <summary>O quadro da captura: um quadro novo, ou a resposta a um pedido de refresco ou de repetição.</summary>
    private void AoChegarQuadro(GpuFrame quadro)
    {
        // Both flags are always consumed. A frame is new only if neither was pending, and a
        // pending refresh takes precedence over a repetition.
        bool refresco = Interlocked.Exchange(ref _refrescoPedido, 0) == 1;
        bool repeticao = Interlocked.Exchange(ref _repeticaoPedida, 0) == 1;
        Entregar(quadro, novo: !refresco && !repeticao, refresco: refresco);
    }

    /// <summary>
    /// Leva um quadro da fonte ao conversor e ao codificador. <paramref name="novo"/> faz o quadro contar nos
    /// descartes de rede e de codificador; refresco e repetição não contam.
    /// </summary>
    private void Entregar(GpuFrame quadro, bool novo, bool refresco)
    {
        lock (_trilhoDeEntrega)
        {
            TelaAberta? tela;
            Telemetria? tel;
            RitmoDaTela? ritmo;
            bool mandarIdr;
            long tCap;
            long agora = _tempo.Ns();

            using (_trava.EnterScope())
            {
                // Já acabou, ou ainda não há codificador de pé.
                if (_estado is not EstadoDaSessao.Transmitindo and not EstadoDaSessao.Preparando) return;
                tela = _tela; tel = _tel; ritmo = _ritmo;
                if (tela is null || tel is null) return;

                // A new frame held back by pacing is not converted. PassoDeRefresco later
                // re-requests it through RetidoVenceu. A pending IDR that is not yet in flight
                // bypasses pacing.
                if (novo)
                {
                    _tUltimoQuadroNovo = agora;
                    _refrescado = false; // qualquer quadro novo basta para o próximo refresco
                    _temImagem = true;   // a partir daqui a tela pode ser repetida
                    // Fora de um IDR pendente, o ritmo decide se o quadro sai agora ou fica retido para o passo de entrega.
                    if (ritmo is not null && (!_idrPendente || _idrEmVoo) && !ritmo.PodeEntregar(agora, _tUltimaEntrega))
                    { _quadroRetido = true; return; }
                }
            }

            // This runs before the IDR decision, so a dropped frame leaves _idrEmVoo untouched and
            // a pending IDR stays pending. Only new frames count as network drops.
            if (DeveDescartar(tel, tela.Pedido))
            {
                if (novo) tel.ContarDescRede(quadro.TCapNs);
                else if (refresco) { using var _ = _trava.EnterScope(); _refrescado = false; }
                return;
            }

            using (_trava.EnterScope())
            {
                // O tempo de captura entregue ao codificador só anda para a frente.
                tCap = Math.Max(novo ? quadro.TCapNs : agora, _ultimoTCapEntregue + 1_000L);
                // _idrEmVoo stops another delivery or pulse from asking for a second IDR while one
                // is still inside the encoder. It is cleared by the key unit in AoCodificar, or at
                // 595 if the encoder rejects the frame.
                mandarIdr = refresco || (_idrPendente && !_idrEmVoo);
                if (mandarIdr) _idrEmVoo = true;
            }

            var codificador = tela.Video.Codificador;
            long tCod = _tempo.Ns();
            bool aceito;
            try
            {
                var entrada = quadro with { TCapNs = tCap };
                var nv12 = tela.Video.Conversor.Converter(in entrada);
                if (mandarIdr) codificador.ForceIdr();
                aceito = codificador.Encode(ref nv12, refresco);
            }
            catch (Exception e)
            {
                Encerrar(new MotivoDeFim.FalhaNoPreparo("conversão/codificação: " + e.Message),
                    new ScreenBye(ScreenByeCode.Internal, "erro no codificador"));
                return;
            }

            if (!aceito)
            {
                using (_trava.EnterScope()) { if (mandarIdr) _idrEmVoo = false; if (refresco) _refrescado = false; }
                if (novo) tel.ContarDescCodificador(tCap);
                return;
            }

            double ms = (_tempo.Ns() - tCod) / 1e6;
            using (_trava.EnterScope())
            {
                _ultimoTCapEntregue = tCap;
                // The time used is the one taken on entry, before conversion and encoding, not
                // after them.
                _tUltimaEntrega = agora;
                _quadroRetido = false;
                if (refresco) _refrescado = true;
                // Only repetitions are counted here: deliveries that are neither new nor refresh.
                if (!novo && !refresco) _repeticoes++;
            }

            // The encode time in ms feeds the pacing. True means pacing just dropped to the
            // reduced fps, which is logged once.
            if (ritmo?.Registrar(ms) == true)
                _registro.Registrar($"sessao {Id} video queda fps={ritmo.FpsReduzido} p95_ms={Tempo.F1(ritmo.P95DaQueda.GetValueOrDefault())} " +
                                  $"codificador=\"{codificador.Name}\" hw={(codificador.IsHardware ? 1 : 0)} (sem codificador de hardware rápido: 30 qps até o fim)");
        }
    }

    /// <summary>Pede um refresco: a fonte repete o último quadro e ele vai ao codificador como IDR.</summary>
    private void PedirRefresco()
    {
        TelaAberta? tela;
        using (_trava.EnterScope()) tela = _tela;
        if (tela is null) return; // antes de existir aba não há o que repetir
        Interlocked.Exchange(ref _refrescoPedido, 1);
        tela.Video.Fonte.RepeatLast();
    }

    /// <summary>Pede uma repetição do último quadro, se nenhuma já estiver pedida.</summary>
    private void PedirRepeticao(TelaAberta tela)
    {
        if (Interlocked.CompareExchange(ref _repeticaoPedida, 1, 0) != 0) return;
        tela.Video.Fonte.RepeatLast();
    }

    /// <summary>O pulso do período de quadro: IDR pendente, refresco por ociosidade, quadro retido e repetição.</summary>
    private void PassoDeRefresco()
    {
        bool refrescar = false; TelaAberta? repetir = null, refrescarPorRetido = null; string? desistiu = null;
        long agora = _tempo.Ns();
        using (_trava.EnterScope())
        {
            if (!_temImagem || _tela is null) return;
            // The order of the branches is the priority. First a pending IDR, once a frame
            // interval has passed since the last delivery. Then the idle refresh, then the held
            // frame, then the repetition while waiting for the first display.
            bool idrPendente = _idrPendente && !_idrEmVoo;
            var estado = _estado;
            // In Preparando only the pending-IDR branch can fire, to get the first frame out.
            if (estado != EstadoDaSessao.Transmitindo && !(estado == EstadoDaSessao.Preparando && idrPendente)) return;
            // This is a frame interval in nanoseconds. At 60 fps it is 1000000000/60 = 16666666
            // ns, and with 0 fps it is one second.
            long intervaloNs = 1_000_000_000L / Math.Max(1, _tela.Pedido.Fps);
            bool esperando = estado == EstadoDaSessao.Transmitindo && EsperandoOExibido(agora, out desistiu);
            bool descarte = _tel is not null && DeveDescartar(_tel, _tela.Pedido);
            if (!descarte && idrPendente && agora - _tUltimaEntrega >= intervaloNs)
            {
                refrescar = true;
            }
            else if (!descarte && estado == EstadoDaSessao.Transmitindo && !_refrescado &&
                     agora - _tUltimoQuadroNovo >= Tempo.NsDe(_prazos.Ociosidade) &&
                     (!esperando || (agora - _tUltimoKey >= Tempo.NsDe(_prazos.EntreIdrsSemExibido) &&
                                     agora - _tUltimaEntrega >= Tempo.NsDe(_prazos.RepeticaoSemExibido))))
            { _refrescado = true; refrescar = true; }
            else if (estado == EstadoDaSessao.Transmitindo && _quadroRetido &&
                _ritmo is { } ritmoDaSessao && ritmoDaSessao.RetidoVenceu(agora, _tUltimaEntrega))
            { _quadroRetido = false; refrescarPorRetido = _tela; }
            else if (!descarte && esperando &&
                agora - _tUltimaEntrega >= Tempo.NsDe(_prazos.RepeticaoSemExibido))
                repetir = _tela;
        }
        if (desistiu is not null) _registro.Registrar(desistiu);
        // No refresh is requested while another is still pending at the source. The return keeps
        // it to one source request per pulse.
        if (refrescar && Volatile.Read(ref _refrescoPedido) == 0) { PedirRefresco(); return; }
        // This RepeatLast sets no flag, so the frame returns through AoChegarQuadro as a new
        // frame. It is paced again and counts in drops.
        if (refrescarPorRetido is not null && Volatile.Read(ref _refrescoPedido) == 0) refrescarPorRetido.Video.Fonte.RepeatLast();
        else if (repetir is not null && Volatile.Read(ref _refrescoPedido) == 0)
            PedirRepeticao(repetir);
    }

    /// <summary>
    /// Se a sessão ainda espera o tablet exibir o primeiro quadro: true até ele exibir, ou até o prazo
    /// PrazoSemExibido estourar; ao estourar, devolve em <paramref name="desistiu"/> a linha do registro, uma vez.
    /// </summary>
    private bool EsperandoOExibido(long agora, out string? desistiu)
    {
        // This writes _desistiuDeRepetir without locking, so callers must hold _trava.
        // PassoDeRefresco does.
        desistiu = null;
        if (_exibiu || _desistiuDeRepetir) return false;
        if (agora - _tInicioTransmissao < Tempo.NsDe(_prazos.PrazoSemExibido)) return true;
        // The flag makes the give-up log line come back only once. After it, repetition stops for
        // this transmission.
        _desistiuDeRepetir = true;
        desistiu = $"sessao {Id} nenhum quadro exibido em {Tempo.F1(_prazos.PrazoSemExibido.TotalSeconds)} s " +
                   $"(repeticoes={_repeticoes}): para de repetir a última imagem";
        return false;
    }

    /// <summary>Marca a tela como exibida no tablet e registra quanto tempo levou desde o início da transmissão.</summary>
    private void MarcarExibido(Telemetria t)
    {
        long inicio;
        int repeticoes;
        using (_trava.EnterScope())
        {
            // Stats read outside the lock may belong to an earlier Telemetria, from a previous
            // Transmitir. Only the current one marks the display.
            if (_exibiu || !ReferenceEquals(t, _tel)) return;
            _exibiu = true;
            inicio = _tInicioTransmissao;
            repeticoes = _repeticoes;
        }
        // An _tInicioTransmissao of zero means no frame has gone out yet, so "-" is logged.
        string medidoMs = inicio != 0 ? Tempo.F1(Tempo.MsDeNs(_tempo.Ns() - inicio)) : "-";
        _registro.Registrar($"sessao {Id} primeiro quadro exibido em {medidoMs} ms (repeticoes={repeticoes})");
    }

    // -------------------------------------------------------------- o codificador

    private void AoCodificar(EncodedAccessUnit au)
    {
        // This is a quick exit only. The state is checked again under the lock below.
        if (EstaEncerrando) return;
        // Bit 0 marks a key unit and bit 1 a refresh, so a key refresh carries 3.
        ushort flags = 0;
        if (au.Key) flags |= ScreenFrameFlag.Key;
        if (au.Refresh) flags |= ScreenFrameFlag.Refresh;

        TelaAberta? tela;
        Telemetria? tel;
        uint frameId;
        byte[]? configNova;
        bool primeiroQuadro;

        using (_trava.EnterScope())
        {
            if (_estado is not EstadoDaSessao.Transmitindo and not EstadoDaSessao.Preparando) return;
            tela = _tela;
            tel = _tel;
            if (tela is null || tel is null) return;
            configNova = au.CodecConfig;
            // The config is kept before the delta check below. A config that arrives with a
            // dropped delta is still remembered, and a reused tab keeps it for its next IDR.
            if (configNova is not null) tela.UltimaConfig = configNova;
            // Antes do primeiro IDR nenhum quadro delta vai para o tablet.
            if (!au.Key && _proximoFrameId == 0) return;

            // Frame ids count up across the whole session; Transmitir never resets them. The first
            // id sent is always a key unit.
            frameId = _proximoFrameId++;
            if (au.Key)
            {
                _idrPendente = false;
                _idrEmVoo = false;
                _tUltimoKey = _tempo.Ns();
            }
            // The move from Preparando to Transmitindo happens under the lock. Only one encoded
            // unit sees primeiroQuadro, so ComecouATransmitir runs once per transmission.
            primeiroQuadro = _estado == EstadoDaSessao.Preparando;
            if (primeiroQuadro) { _estado = EstadoDaSessao.Transmitindo; _tInicioTransmissao = _tempo.Ns(); }
        }

        tel.RegistrarCodificado(frameId, au.TCapNs, au.TCodNs, au.AnnexB.Length, flags);
        if (au.Key)
        {
            // A configuração do codec vai antes de cada IDR.
            var cfg = tela.UltimaConfig;
            if (cfg is not null) _canal.Enviar(ScreenFrameType.CodecConfig, cfg);
        }
        var cabeca = new ScreenFrameHeader(frameId, flags, au.TCapNs, au.TCodNs, 0);
        // The send callback closes over this transmission's telemetry, so the written time goes to
        // the right one.
        _canal.Enviar(ScreenFrameType.Frame, cabeca.Encode(au.AnnexB), onSent: tEnv => tel.RegistrarEscrito(frameId, tEnv));

        if (primeiroQuadro) ComecouATransmitir(tel);
    }

    private void ComecouATransmitir(Telemetria t)
    {
        ITimer? timerPreparo;
        using (_trava.EnterScope()) { timerPreparo = _timerPreparo; _timerPreparo = null; }
        timerPreparo?.Dispose();
        _registro.Registrar($"sessao {Id} transmitindo");
        t.IniciarSegundos();
        _ganchos.MudouEstado(this);
        AtualizarEstado(); // O estado atual real vai junto com a transmissão.

        var segundoTimer = _tempo.CreateTimer(_ => PorSegundo(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        using (_trava.EnterScope())
        {
            if (_estado == EstadoDaSessao.Transmitindo) _timerSegundo = segundoTimer;
            else segundoTimer.Dispose();
        }
    }

    private void PorSegundo()
    {
        Telemetria? t;
        using (_trava.EnterScope()) { if (_estado != EstadoDaSessao.Transmitindo) return; t = _tel; }
        if (t is not null) _registro.Registrar($"sessao {Id} {t.FecharSegundo()}");
    }

    // ----------------------------------------------------------------- fim

    /// <summary>
    /// O fim da sessão: manda o screen.bye, se houver, solta os timers, a captura e o toque, e fecha o canal.
    /// Idempotente, pelo <c>_estado</c>.
    /// </summary>
    public void Encerrar(MotivoDeFim m, ScreenBye? bye)
    {
        ITimer?[] timers;
        EstadoDaSessao anterior;
        TelaAberta? tela;
        Telemetria? tel;
        long inicioStream;

        using (_trava.EnterScope())
        {
            // The state changes under the lock before anything else. Concurrent callers and all
            // callbacks then see Encerrando and return.
            if (_estado == EstadoDaSessao.Encerrando) return; // silenciado
            anterior = _estado;
            _estado = EstadoDaSessao.Encerrando;
            _motivo = m;
            // The timers are taken out under the lock so each one is disposed exactly once.
            timers = [_timerPing, _timerHello, _timerPreparo, _timerRefresco, _timerSegundo];
            _timerPing = _timerHello = _timerPreparo = _timerRefresco = _timerSegundo = null;
            tela = _tela; tel = _tel; inicioStream = _tInicioTransmissao;
        }
        _registro.Registrar($"sessao {Id} fim motivo={m.Texto} estado={anterior}");

        // O bye sai pela disciplina do envio, antes de o canal fechar.
        if (bye is not null) _canal.Enviar(ScreenFrameType.Bye, ((ScreenBye)bye).Encode(), guardaBackpressure: true);
        // The timers are disposed after the bye is queued and before the channel is closed.
        foreach (var t in timers) t?.Dispose();
        if (tela is not null) Desligar(tela);
        _injetor.ReleaseAll(); // o toque que ficou em andamento no fim
        _canal.Fechar(bye is null ? TimeSpan.Zero : _prazos.FechamentoComBye);
        _encerrou.Cancel();
        ScreenSessionSummary? resumo = null;
        if (tel is not null)
        {
            // A summary exists only if the session had been transmitting. The duration is in
            // seconds, from nanoseconds divided by 1e9.
            if (anterior == EstadoDaSessao.Transmitindo && inicioStream != 0 && tela is not null)
                resumo = tel.Resumo(Info, tela.Pedido.Width, tela.Pedido.Height, (_tempo.Ns() - inicioStream) / 1e9, tela.Video.Codificador.Name, tela.Video.Codificador.IsHardware, m.Texto);
            tel.Dispose();
        }
        // _fim completes even if the Terminou hook throws.
        try { _ganchos.Terminou(this, m, resumo); }
        finally { _fim.TrySetResult(); }
    }

    /// <summary>Encerra a sessão com um bye de recusa.</summary>
    public void Recusar(ScreenByeCode c, string texto)
        => Encerrar(new MotivoDeFim.Recusada(c), new ScreenBye(c, texto));

}
