using System.Net;
using System.Net.Sockets;
using Obvevo.Core.Identity;
using Obvevo.Core.Screen.Api;
using Obvevo.Core.Screen.Protocol;
using Obvevo.Screen;
using Obvevo.Screen.MonitorVirtual;
using Obvevo.Screen.Sessao;
using Obvevo.Screen.Usbmux;

namespace Obvevo.Tests;

/// <summary>
/// The temp folder is removed in Dispose, so each test instance gets its own folder.
/// </summary>
public sealed class ScreenSessaoTests : IDisposable
{
    private readonly string _pasta = Directory.CreateTempSubdirectory("obvevo-screen-").FullName;

    public void Dispose() => Directory.Delete(_pasta, recursive: true);

    // ---- usbmux -------------------------------------------------------------------------------

    private static (CabecalhoUsbmux, MensagemUsbmux) PeloFio(byte[] mensagem)
    {
        using var fio = new MemoryStream();
        fio.Write(mensagem);
        fio.Position = 0;
        var cabecalho = new byte[CabecalhoUsbmux.Bytes];
        fio.ReadExactly(cabecalho);
        // The size in the header counts the header itself, so the body is Tamanho minus
        // CabecalhoUsbmux.Bytes.
        var lido = CabecalhoUsbmux.Ler(cabecalho);
        var corpo = new byte[lido.Tamanho - CabecalhoUsbmux.Bytes];
        fio.ReadExactly(corpo);
        return (lido, ProtocoloUsbmux.Interpretar(lido, corpo));
    }

    [Fact]
    public void UsbmuxConnectIsAPlistWithTheSwappedPort()
    {
        // Here 7 is the tag, which comes back as the last header field, and 42 is the device id.
        var bytes = ProtocoloUsbmux.Connect(7, 42, ScreenCabo.UsbmuxPort);
        var (cabecalho, _) = PeloFio(bytes);
        // The plist starts right after the fixed header.
        var plist = PlistXml.LerDicionario(bytes.AsSpan(CabecalhoUsbmux.Bytes));

        Assert.Equal(new CabecalhoUsbmux((uint)bytes.Length, 1, 8, 7), cabecalho);
        Assert.Equal("Connect", plist["MessageType"]);
        // Integers come back from the plist as long, hence 42L and the (long) cast before
        // narrowing to ushort.
        Assert.Equal(42L, plist["DeviceID"]);
        // The port travels byte-swapped, so it matches UsbmuxPort only after PortaDoFio undoes the
        // swap.
        Assert.Equal(ScreenCabo.UsbmuxPort, ProtocoloUsbmux.PortaDoFio((ushort)(long)plist["PortNumber"]!));
    }

    [Fact]
    public void UsbmuxEventsAndDeviceListReadBack()
    {
        Dictionary<string, object?> Props(long id, string tipo) => new()
        {
            ["DeviceID"] = id, ["SerialNumber"] = "udid-" + id, ["ConnectionType"] = tipo, ["ProductID"] = 0x12abL,
        };

        var (_, ligado) = PeloFio(ProtocoloUsbmux.Embrulhar(0, new Dictionary<string, object?>
            { ["MessageType"] = "Attached", ["DeviceID"] = 5L, ["Properties"] = Props(5, "USB") }));
        var (_, lista) = PeloFio(ProtocoloUsbmux.Embrulhar(2, new Dictionary<string, object?>
        {
            ["DeviceList"] = new List<object?> { new Dictionary<string, object?> { ["Properties"] = Props(6, "Network") }, "lixo" },
        }));
        var (_, desligado) = PeloFio(ProtocoloUsbmux.Embrulhar(0, new Dictionary<string, object?>
            { ["MessageType"] = "Detached", ["DeviceID"] = 5L }));

        var aparelho = Assert.IsType<MensagemUsbmux.Ligado>(ligado).Aparelho;
        Assert.Equal(new AparelhoUsbmux(5, "udid-5", "USB", 0x12ab), aparelho);
        // "USB" counts as by cable; "Network" does not.
        Assert.True(aparelho.PeloCabo);
        Assert.False(Assert.Single(Assert.IsType<MensagemUsbmux.Lista>(lista).Aparelhos).PeloCabo);
        Assert.Equal(new MensagemUsbmux.Desligado(5), desligado);
        // A binary plist header is refused with FormatException, not read as XML.
        Assert.Throws<FormatException>(() => PlistXml.Ler("bplist00"u8));
    }

    // ---- fim da sessão ---------------------------------------------------------------------------

    public static TheoryData<MotivoDeFim, int?, string> Motivos => new()
    {
        { new MotivoDeFim.ByeRecebido((byte)ScreenByeCode.Paused), 60, "bye 9" },
        { new MotivoDeFim.ByeRecebido((byte)ScreenByeCode.Normal), null, "bye 0" },
        { new MotivoDeFim.ByeRecebido((byte)ScreenByeCode.ProtocolError), 20, "bye 3" },
        { new MotivoDeFim.FalhaNaCaptura("dda"), null, "falha-captura dda" },
    };

    /// <summary>
    /// Paused waits 60 s and ProtocolError 20 s, while a normal bye and a capture failure get none.
    /// The label carries the numeric bye code.
    /// </summary>
    [Theory]
    [MemberData(nameof(Motivos))]
    public void EndReasonsGiveTheirCourtesyAndLabel(MotivoDeFim motivo, int? segundos, string texto)
    {
        Assert.Equal(segundos is { } s ? TimeSpan.FromSeconds(s) : null, motivo.PrazoDaCortesia);
        Assert.Equal(texto, motivo.Texto);
    }

    // ---- o host sobre o fio ----------------------------------------------------------------------

    private sealed class PcFalso : IScreenUi, IVirtualDisplays, IFabricaDeVideo, IInputInjector, IAmbienteDoPc
    {
        /// <summary>
        /// Counted with Interlocked because the host may call AskConsentAsync off the test's
        /// thread.
        /// </summary>
        public int Perguntas;
        public void Publish(ScreenPhase phase) { }
        public Task<ConsentAnswer> AskConsentAsync(PeerInfo peer, ScreenMode mode, CancellationToken ct)
        {
            Interlocked.Increment(ref Perguntas);
            // Always declines, so no test here goes past consent.
            return Task.FromResult(ConsentAnswer.Decline);
        }
        /// <summary>
        /// The members that throw are for paths these tests must not reach; reaching one fails the
        /// test.
        /// </summary>
        public Task<RespostaDoCabo> AskCableConsentAsync(PeerInfo peer, ScreenMode mode, string serial, CancellationToken ct) =>
            throw new NotSupportedException();
        public DriverState State => DriverState.Ausente;
        public Task<IVirtualMonitor> CreateAsync(MonitorSpec spec, CancellationToken ct) => throw new NotSupportedException();
        public Task<IVideoDaTela> AbrirAsync(PedidoDeVideo pedido, CancellationToken ct) => throw new NotSupportedException();
        public void Inject(in ScreenInput input, in InjectTarget target) { }
        public void ReleaseAll() { }
        public bool Bloqueado => false;
        public bool TelaApagada => false;
        public bool ForaDaConsole => false;
        public event Action<EventoDoPc>? Mudou { add { } remove { } }
        public PixelRect AreaDeTrabalhoVirtual() => new(0, 0, 1920, 1080);
        public AlvoDeCaptura TelaPrincipal() => new(@"\\.\DISPLAY1", new(0, 0, 1920, 1080));
        public void AcordarTela() { }
    }

    /// <summary>
    /// licenca false drives the LicenceExpired case. The resume file stays inside the test's own
    /// folder.
    /// </summary>
    private ScreenHost Host(PcFalso pc, bool licenca = true) => new(
        new ScreenHostConfig { ArquivoDeRetomadas = Path.Combine(_pasta, "retomadas.json") },
        new DependenciasDoHost
        {
            IsEntitled = () => licenca, Ui = pc, OutrosMonitores = pc, Video = pc, Injetor = pc, Ambiente = pc,
            Registro = new RegistroDoScreen(_pasta),
        });

    /// <summary>
    /// The defaults, protocol 1 and "video/avc", are what the host accepts, so each refusal case
    /// changes only one of them.
    /// </summary>
    private static ScreenHelloPayload Hello(int proto = 1, string mime = "video/avc") => new(
        proto, ScreenMode.Mirror, "obvevo", "Tab S9", 34, ScreenTransportName.Wifi, 2560, 1600, null, null, null,
        null, null, 60, null, null, null, null, ScreenOrientation.Landscape,
        [new ScreenDecoderInfo(mime, "c2.decoder", true, true, true, false)], new ScreenTouchInfo(true, 10));

    /// <summary>Abre um canal de tablet pelo loopback, manda o hello e devolve o código do BYE do PC.</summary>
    private static async Task<byte> ByeDoPc(ScreenHost host, ScreenHelloPayload hello)
    {
        // Port 0 lets the OS pick a free port.
        using var escuta = new TcpListener(IPAddress.Loopback, 0);
        escuta.Start();
        using var tablet = new TcpClient();
        await tablet.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)escuta.LocalEndpoint).Port);
        using var pc = await escuta.AcceptTcpClientAsync();
        var oferta = new ScreenChannelOffer(new TrustedPeer("tab-1", "ff", "Tablet", "android", DateTimeOffset.UtcNow),
            ScreenTransportKind.Wifi, null, new ScreenAuthorization.NeedsConsent(), []);
        // The host starts reading before the hello is written, and it is awaited only once its BYE
        // has arrived.
        var fim = host.AcceptAsync(oferta, pc.GetStream(), default, CancellationToken.None);

        var fio = tablet.GetStream();
        await fio.WriteAsync(ScreenWire.Encode(ScreenFrameType.Json,
            EnvelopeDoScreen.Codificar(ScreenMessageType.Hello, hello.ToJson(), TimeProvider.System)));
        var decodificador = new ScreenFrameDecoder();
        var buffer = new byte[4096];
        // ReadAsync throws once the 10 seconds pass, so a host that never answers fails instead of
        // hanging.
        using var prazo = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        while (true)
        {
            var lidos = await fio.ReadAsync(buffer, prazo.Token);
            // Zero bytes means the PC closed the socket without sending a BYE.
            Assert.NotEqual(0, lidos);
            // One read may hold several frames, or only part of one that Push keeps for the next
            // read.
            foreach (var item in decodificador.Push(buffer.AsSpan(0, lidos)))
                if (item is ScreenWireItem.Frame { Type: ScreenFrameType.Bye } bye)
                {
                    await fim;
                    // The first payload byte is the bye code.
                    return bye.Payload[0];
                }
        }
    }

    [Theory]
    [InlineData(2, "video/avc", true, ScreenByeCode.VersionMismatch)]
    [InlineData(1, "video/hevc", true, ScreenByeCode.NoDecoder)]
    [InlineData(1, "video/avc", false, ScreenByeCode.LicenceExpired)]
    public async Task HostRefusesATabletItCannotServe(int proto, string mime, bool licenca, ScreenByeCode esperado)
    {
        var pc = new PcFalso();
        await using var host = Host(pc, licenca);

        Assert.Equal((byte)esperado, await ByeDoPc(host, Hello(proto, mime)));
        // Each refusal happens before the PC is asked for consent.
        Assert.Equal(0, pc.Perguntas);
    }

    [Fact]
    public async Task AConsentRefusedOnThePcBlocksTheTabletWithoutAskingAgain()
    {
        var pc = new PcFalso();
        await using var host = Host(pc);

        Assert.Equal((byte)ScreenByeCode.Declined, await ByeDoPc(host, Hello()));
        // The same host refuses the second connection at once, so the PC is asked only one time.
        Assert.Equal((byte)ScreenByeCode.Declined, await ByeDoPc(host, Hello()));
        Assert.Equal(1, pc.Perguntas);
    }

    // ---- retomadas -----------------------------------------------------------------------------

    [Fact]
    public void ResumeGrantsRoundTripThroughTheFileOnce()
    {
        var arquivo = Path.Combine(_pasta, "retomadas.json");
        var agora = DateTimeOffset.UtcNow;
        // One grant ends a minute from now and the other ended a minute ago.
        RetomadasPersistidas.Gravar(arquivo, new Dictionary<string, DateTimeOffset>
        {
            [RetomadasPersistidas.Chave("tab-1", ScreenMode.Mirror)] = agora.AddMinutes(1),
            [RetomadasPersistidas.Chave("tab-2", ScreenMode.Extend)] = agora.AddMinutes(-1),
        });

        // Only the grant that has not expired comes back.
        var (chave, ate) = Assert.Single(RetomadasPersistidas.Consumir(arquivo, agora));
        Assert.Equal(agora.AddMinutes(1), ate);
        Assert.Equal(("tab-1", ScreenMode.Mirror), RetomadasPersistidas.Ler(chave));
        // A key not built by Chave reads as Extend.
        Assert.Equal(("tab-3", ScreenMode.Extend), RetomadasPersistidas.Ler("tab-3"));
        // Consuming empties the file, so a grant can be used once.
        Assert.Empty(RetomadasPersistidas.Consumir(arquivo, agora));

        File.WriteAllText(arquivo, "{ não é json");
        // A broken file yields no grants instead of throwing.
        Assert.Empty(RetomadasPersistidas.Consumir(arquivo, agora));
    }

    // ---- monitor virtual -----------------------------------------------------------------------

    private sealed class SistemaFalso(string pasta) : ISistemaDoMonitorVirtual
    {
        public MarcaDoObvevo? Marca;
        public List<DispositivoVdd> Vdds = [];
        public bool Admin = true;
        public readonly Dictionary<string, string> Arquivos = [];
        public readonly List<string> Feito = [];

        public ArquiteturaDoPc Arquitetura => ArquiteturaDoPc.X64;
        public bool Administrador => Admin;
        public string PastaDaConfiguracao => pasta;
        public MarcaDoObvevo? LerMarca() => Marca;
        public void GravarMarca(MarcaDoObvevo marca) => Feito.Add("marca");
        public void ApagarMarca() => Feito.Add("apagar marca");
        public IReadOnlyList<DispositivoVdd> DispositivosDoVdd() => Vdds;
        public void RecriarPasta(string p) => Feito.Add("recriar " + p);
        public void ApagarPasta(string p) => Feito.Add("apagar " + p);
        public void Copiar(string de, string para) => Feito.Add("copiar " + de);
        public void Gravar(string arquivo, string texto) => Arquivos[arquivo] = texto;
        public string? LerTexto(string arquivo) => Arquivos.GetValueOrDefault(arquivo);
        public bool ChaveDoVddExiste() => true;
        public string? CaminhoDoVdd() => pasta;
        public void GravarCaminhoDoVdd(string p) => Feito.Add("chave");
        public void ApagarChaveDoVdd() => Feito.Add("apagar chave");
        public bool PacotePublicadoEDoVdd(string publicado) => true;
        /// <summary>
        /// Publishing, creating and installing throw, so any decision case that tries to change the
        /// system fails the test.
        /// </summary>
        public int PublicarPacote(string inf, bool interativo, out string publicado, out bool jaExistia) =>
            throw new NotSupportedException();
        public int RemoverPacote(string publicado) => 0;
        public int CriarDispositivo(string id, out string instancia) => throw new NotSupportedException();
        public int RemoverDispositivo(string instancia, out bool precisaReiniciar) { precisaReiniciar = false; return 0; }
        public int InstalarDriver(string id, string inf, bool interativo, out bool precisaReiniciar) =>
            throw new NotSupportedException();
    }

    /// <summary>
    /// The mark and the devices share this instance id so that they match.
    /// </summary>
    private const string Vdd = @"ROOT\DISPLAY\0000";

    [Theory]
    [InlineData("nosso", SaidaDoAjudante.Pronto)]
    [InlineData("da pessoa", SaidaDoAjudante.VddDaPessoa)]
    [InlineData("da pessoa sem driver", SaidaDoAjudante.VddDaPessoaSemDriver)]
    [InlineData("nenhum", SaidaDoAjudante.PacoteAusente)]
    [InlineData("sem admin", SaidaDoAjudante.SemAdministrador)]
    public void InstallDecidesFromTheMarkAndTheDevices(string pc, SaidaDoAjudante esperado)
    {
        var sistema = new SistemaFalso(_pasta) { Admin = pc != "sem admin" };
        if (pc == "nosso") sistema.Marca = new MarcaDoObvevo(Vdd, "oem7.inf", false, true, _pasta, "25.7.23");
        if (pc.StartsWith("da pessoa")) sistema.Vdds.Add(new DispositivoVdd(Vdd, true, ComDriver: pc == "da pessoa"));
        if (pc == "nosso") sistema.Vdds.Add(new DispositivoVdd(Vdd, true));
        // The package folder is empty on purpose: each case must be decided without installing
        // anything.
        var pacote = Directory.CreateDirectory(Path.Combine(_pasta, "vazio")).FullName;

        var saida = new AjudanteDoMonitorVirtual(sistema, _ => { }).Instalar(new PedidoDeInstalacao(pacote, new(2560, 1600), false));

        Assert.Equal(esperado, saida);
        // Feito stays empty, so every outcome here is decided without touching the system.
        Assert.Empty(sistema.Feito);
    }

    [Fact]
    public void ReconfigureKeepsTheEarlierTabletsInTheDriverSettings()
    {
        var sistema = new SistemaFalso(_pasta) { Marca = new MarcaDoObvevo(Vdd, "oem7.inf", false, true, _pasta, "25.7.23") };
        sistema.Vdds.Add(new DispositivoVdd(Vdd, true));
        var configuracao = Path.Combine(_pasta, "vdd_settings.xml");
        // The existing settings already list one earlier tablet, 2388x1668.
        sistema.Arquivos[configuracao] = ConfiguracaoDoVdd.Gerar(new TamanhoDoTablet(2388, 1668), []);

        var saida = new AjudanteDoMonitorVirtual(sistema, _ => { })
            .Reconfigurar(new PedidoDeInstalacao(_pasta, new(2732, 2048), false));

        // The package copy is missing here, so the driver is not reinstalled and the new settings wait for a restart.
        Assert.Equal(SaidaDoAjudante.ProntoReiniciar, saida);
        // The new size comes first and the earlier tablet is kept after it.
        Assert.Equal([new(2732, 2048), new(2388, 1668)], ConfiguracaoDoVdd.TabletsDe(sistema.Arquivos[configuracao]));
    }

    [Theory]
    [InlineData(1600, 2560, 2732, 2048, true, true, "Ficar")]        // retrato: a pessoa girou
    [InlineData(1920, 1080, 2560, 1440, true, false, "Ficar")]       // já na proporção do fluxo
    [InlineData(1920, 1200, 2732, 2048, true, true, "Trocar")]       // o app pôs, e o fluxo está na lista
    [InlineData(1920, 1200, 2732, 2048, false, true, "Ficar")]       // escolha da pessoa no Windows
    [InlineData(1920, 1200, 2732, 2048, true, false, "FaltaNaLista")]
    public void VirtualMonitorModeFollowsWhoSetIt(int largura, int altura, int fluxoL, int fluxoA, bool doApp, bool naLista, string esperado)
    {
        var atual = new TamanhoDoTablet(largura, altura);
        var fluxo = new TamanhoDoTablet(fluxoL, fluxoA);
        // The stream size is in the mode list only when naLista is set.
        TamanhoDoTablet[] lista = naLista ? [atual, fluxo] : [atual];

        // Passing the current size as the one the app set marks the mode as the app's; null means
        // the person chose it.
        var decisao = TrocaDeModoDoVdd.Decidir((largura, altura), fluxo, lista, doApp ? atual : null, null, doIPad: true);

        // The decision is a set of subtypes, so the case is told by type name.
        Assert.Equal(esperado, decisao.GetType().Name);
    }
}
