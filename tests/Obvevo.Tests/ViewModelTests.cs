using System.Buffers.Text;
using Avalonia.Headless;
using Obvevo.App;
using Obvevo.App.ViewModels;
using Obvevo.Core.Atualizacao;
using Obvevo.Core.Identity;
using Obvevo.Core.Novidades;
using Obvevo.Core.Pairing;
using Obvevo.Core.Settings;
using Obvevo.Core.Transport;

namespace Obvevo.Tests;

public sealed class ViewModelTests : IDisposable
{
    // MainViewModel posts to the Avalonia dispatcher and draws the QR: it runs on a headless UI thread.
    // The bodies return a value, so Dispatch takes its Func<Task<T>> overload and the test awaits them.
    private static readonly HeadlessUnitTestSession Ui =
        HeadlessUnitTestSession.GetOrStartForAssembly(typeof(ViewModelTests).Assembly);

    private readonly string _pasta = Directory.CreateTempSubdirectory("obvevo-vm-").FullName;

    /// <summary>
    /// Set before any MainViewModel is built, so the program's data folder is this test's folder.
    /// </summary>
    public ViewModelTests() => Environment.SetEnvironmentVariable("OBVEVO_PASTA_DE_DADOS", _pasta);

    public void Dispose()
    {
        // A folder still in use must not fail the test after the assertions have passed.
        try { Directory.Delete(_pasta, recursive: true); } catch (IOException) { }
    }

    private static async Task Esperar(Func<bool> pronto)
    {
        // Up to 200 polls of 50 ms, about 10 s, then one last check that fails the test.
        for (int i = 0; i < 200 && !pronto(); i++) await Task.Delay(50);
        Assert.True(pronto());
    }

    [Fact]
    public Task QrPairingPublishesALinkToThisPcsServer() => Ui.Dispatch(async () =>
    {
        using var modelo = new MainViewModel();
        modelo.StartPairingCommand.Execute(null);
        PairingInvitation convite = modelo.ConviteAtual!;
        // Splitting on the first '=' keeps any '=' inside a value.
        var campos = new Uri(PairingUri.BuildUri(convite)).Query.TrimStart('?').Split('&')
            .Select(p => p.Split('=', 2)).ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1]));

        Assert.True(modelo.ShowingPairing);
        Assert.NotNull(modelo.QrImage);
        Assert.Equal(DeviceIdentity.LoadOrCreate().DeviceId, campos["id"]);
        // What the phone reads from the link reaches this server, pinned to this PC's certificate.
        var outro = DeviceIdentity.LoadOrCreate(Path.Combine(_pasta, "telefone.pfx"));
        using var par = await MutualTls.ConnectAsync(outro, "127.0.0.1", int.Parse(campos["p"]),
            Base64Url.DecodeFromChars(campos["fp"]), CancellationToken.None);

        modelo.CancelPairingCommand.Execute(null);
        Assert.Null(modelo.ConviteAtual);
        return true;
    }, CancellationToken.None);

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public Task AnOfferIsTakenByItselfOnlyWithAutoAccept(bool sozinho) => Ui.Dispatch(async () =>
    {
        var pc = DeviceIdentity.LoadOrCreate();
        var notebook = DeviceIdentity.LoadOrCreate(Path.Combine(_pasta, "notebook.pfx"));
        var confiancaDoNotebook = new TrustStore(Path.Combine(_pasta, "notebook-trusted.json"));
        // Each side must trust the other, the PC in the default store and the notebook in its own,
        // for the mutual TLS connection.
        new TrustStore(TrustStore.DefaultPath).Add(new TrustedPeer(notebook.DeviceId,
            Convert.ToHexStringLower(notebook.Fingerprint), "notebook", "windows", DateTimeOffset.UtcNow));
        confiancaDoNotebook.Add(new TrustedPeer(pc.DeviceId,
            Convert.ToHexStringLower(pc.Fingerprint), "pc", "windows", DateTimeOffset.UtcNow));
        string arquivo = Path.Combine(_pasta, "nota.txt");
        File.WriteAllText(arquivo, "olá");

        using var modelo = new MainViewModel
        {
            DownloadsPath = Path.Combine(_pasta, "baixados"), AutoAccept = sozinho, RevealOnReceive = false,
        };
        modelo.StartPairingCommand.Execute(null);
        // Pairing is started only to learn the port. The connection below shows the server still
        // listens after pairing is cancelled.
        int porta = modelo.ConviteAtual!.Port!.Value;
        modelo.CancelPairingCommand.Execute(null);

        using var remetente = new ControlServer(notebook, confiancaDoNotebook,
            new AppSettings(Path.Combine(_pasta, "notebook.json")) { DisplayName = "notebook" });
        var ligado = new TaskCompletionSource();
        var par = await MutualTls.ConnectAsync(notebook, "127.0.0.1", porta, pc.Fingerprint, CancellationToken.None);
        // Not awaited. The callback signals that the link is up before any file is sent.
        _ = remetente.AdotarAsync(par, new PeerEndpoint("127.0.0.1", porta), _ => ligado.TrySetResult(), CancellationToken.None);
        await ligado.Task;
        var envio = remetente.SendFilesAsync(pc.DeviceId, [arquivo]);

        if (!sozinho)
        {
            await Esperar(() => modelo.CurrentOffer is not null);
            Assert.Equal(("nota.txt", "notebook"), (modelo.CurrentOffer!.Summary, modelo.CurrentOffer.PeerName));
            modelo.DeclineOfferCommand.Execute(null);
        }
        // Sending returns null on success and "declined" when the PC refuses.
        Assert.Equal(sozinho ? null : "declined", await envio);
        // When declining, nothing arrives, so the wait ends at once.
        await Esperar(() => modelo.Recent.Any() || !sozinho);
        Assert.Equal(sozinho, File.Exists(Path.Combine(_pasta, "baixados", "nota.txt")));
        Assert.Equal(sozinho ? ["nota.txt"] : [], modelo.Recent.Select(t => t.Title));
        return true;
    }, CancellationToken.None);

    private sealed class AtualizadorDeTeste(DesfechoDaBusca busca, DesfechoDoDownload download) : IAtualizador
    {
        public static readonly ItemDoAppcast Item = new(new VersaoDeMarketing(2, 0, 0), new Version(10, 0),
            new Uri("https://atualizacoes.example/obvevo-2.0.0.exe"), 1000, "assinatura");

        public VersaoDeMarketing Atual => new(1, 0, 0);
        public string LogDoInstalador => string.Empty;
        public Task<ResultadoDaBusca> ProcurarAsync(CancellationToken ct = default) =>
            Task.FromResult(new ResultadoDaBusca(busca, busca == DesfechoDaBusca.VersaoNova ? Item : null));
        public Task<ResultadoDoDownload> BaixarAsync(ItemDoAppcast item, IProgress<double>? progresso = null, CancellationToken ct = default) =>
            Task.FromResult(new ResultadoDoDownload(download));
        public void Limpar() { }
    }

    private AtualizacaoDoApp Atualizacao(DesfechoDaBusca busca, DesfechoDoDownload download = DesfechoDoDownload.Conferido) =>
        new(new AppSettings(Path.Combine(_pasta, "settings.json")), new AtualizadorDeTeste(busca, download), a => a());

    [Theory]
    [InlineData(DesfechoDaBusca.EstaAtualizado, "Você já tem a versão mais nova.", false)]
    [InlineData(DesfechoDaBusca.VersaoNova, "A versão %s está disponível.", false)]
    [InlineData(DesfechoDaBusca.Falhou, "Não deu para procurar atualizações agora. Tente de novo mais tarde.", true)]
    public async Task ASearchByHandSaysWhatItFound(DesfechoDaBusca desfecho, string estado, bool problema)
    {
        using var atualizacao = Atualizacao(desfecho);
        ResultadoDaBusca? avisada = null;
        atualizacao.VersaoNovaAchada += (busca, automatica) => avisada = busca;

        await atualizacao.ProcurarCommand.ExecuteAsync(null);

        // F puts "2.0.0" in place of %s; texts without %s stay as they are.
        Assert.Equal(AtualizacaoTextos.F(estado, "2.0.0"), atualizacao.Estado);
        Assert.Equal(problema, atualizacao.EstadoEhProblema);
        Assert.Equal(desfecho == DesfechoDaBusca.VersaoNova, avisada?.Item == AtualizadorDeTeste.Item);
    }

    [Fact]
    public async Task ARefusedDownloadInstallsNothingAndSaysWhy()
    {
        using var atualizacao = Atualizacao(DesfechoDaBusca.VersaoNova, DesfechoDoDownload.Recusado);
        bool pedida = false;
        atualizacao.InstalacaoPedida += _ => pedida = true;
        using var janela = new AtualizacaoDaJanela(new ResultadoDaBusca(DesfechoDaBusca.VersaoNova, AtualizadorDeTeste.Item), atualizacao);

        await janela.InstalarCommand.ExecuteAsync(null);

        Assert.False(pedida);
        Assert.True(janela.HaErro);
        Assert.Equal(AtualizacaoTextos.Falha(DesfechoDoDownload.Recusado), janela.Estado);
        // A refused download and the not-for-this-PC text are the same message.
        Assert.Equal(AtualizacaoTextos.T(AtualizacaoTextos.NaoServeParaEstePc), janela.Estado);
    }

    [Fact]
    public void AnInstallWaitsUntilTheAppStaysFreeForTheWholeSlack()
    {
        var espera = new EsperaDoMomentoLivre();
        TimeSpan folga = AgendaDaAtualizacao.FolgaParaInstalar;

        // Zero elapsed time is not enough. A busy app at folga starts the count over, and free
        // again at folga only begins a new period. That period is complete at folga * 2.
        Assert.False(espera.Conferir(AndamentoDoApp.Nada, TimeSpan.Zero));
        Assert.False(espera.Conferir(AndamentoDoApp.Nada with { Monitor = "iPad" }, folga));
        Assert.False(espera.Conferir(AndamentoDoApp.Nada, folga));
        Assert.True(espera.Conferir(AndamentoDoApp.Nada, folga * 2));
    }

    [Fact]
    public void TheLanguageChoiceIsSavedAndAsksForARestartOnlyWhenTheScreenWouldChange()
    {
        var gravadas = new List<string>();
        var idioma = new IdiomaDosAjustes(IdiomaDoApp.Ler("pt"), naTelaEmIngles: false, sistemaEmIngles: false,
            escolha => gravadas.Add(IdiomaDoApp.Guardado(escolha)));
        Assert.True(idioma.Portugues);

        idioma.Ingles = true;
        idioma.EmAndamento = true;
        // Moving from Portuguese to English changes the screen, and EmAndamento adds the warning.
        Assert.True(idioma.MostrarReinicio && idioma.MostrarAvisoDeAndamento);

        idioma.Sistema = true;
        idioma.Portugues = false;
        Assert.True(idioma.Sistema);
        // With neither the screen nor the system in English, System keeps Portuguese on screen, so
        // no restart is needed.
        Assert.False(idioma.MostrarReinicio);
        // Turning Portugues off after choosing System saves nothing more.
        Assert.Equal(["en", "sistema"], gravadas);
    }
}
