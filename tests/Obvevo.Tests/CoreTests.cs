using System.Buffers.Binary;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Obvevo.Core.Atualizacao;
using Obvevo.Core.Identity;
using Obvevo.Core.Licensing;
using Obvevo.Core.Novidades;
using Obvevo.Core.Protocol;
using Obvevo.Core.Settings;
using Obvevo.Core.Transfers;
using Obvevo.Core.Transport;

namespace Obvevo.Tests;

public sealed class CoreTests : IDisposable
{
    private readonly string _pasta = Directory.CreateTempSubdirectory("obvevo-core-").FullName;

    public void Dispose() => Directory.Delete(_pasta, recursive: true);

    private (DeviceIdentity, TrustStore, AppSettings) Lado(string nome) => (
        DeviceIdentity.LoadOrCreate(Path.Combine(_pasta, nome + ".pfx")),
        new TrustStore(Path.Combine(_pasta, nome + "-trusted.json")),
        new AppSettings(Path.Combine(_pasta, nome + "-settings.json")) { DisplayName = nome });

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task PairingOnLoopbackFollowsTheUsersAnswer(bool aceitar)
    {
        var (idPc, confiancaPc, ajustesPc) = Lado("pc");
        using var servidor = new ControlServer(idPc, confiancaPc, ajustesPc);
        servidor.PairRequested += pedido => { if (aceitar) pedido.Accept(); else pedido.Decline(); };
        servidor.Start();

        var (idOutro, confiancaOutro, ajustesOutro) = Lado("notebook");
        string? codigo = null;
        var tentativa = await new PairRequester(idOutro, confiancaOutro, ajustesOutro)
            .RequestAsync(IPAddress.Loopback.ToString(), servidor.Port, null, c => codigo = c);

        Assert.NotNull(codigo);
        Assert.Equal(aceitar ? PairOutcome.Accepted : PairOutcome.Declined, tentativa.Outcome);
        Assert.Equal(aceitar, confiancaOutro.Find(idPc.Fingerprint) is not null);
        Assert.Equal(aceitar, confiancaPc.Find(idOutro.Fingerprint) is not null);
    }

    [Fact]
    public async Task AnInviteWhosePeerWentAwayUnansweredDoesNotRefuseTheNextOne()
    {
        var (idPc, confiancaPc, ajustesPc) = Lado("pc");
        using var servidor = new ControlServer(idPc, confiancaPc, ajustesPc);
        using var desistiu = new CancellationTokenSource();
        var saiu = new TaskCompletionSource();
        var pedidos = 0;
        servidor.PairRequested += pedido => { if (++pedidos == 1) desistiu.Cancel(); else pedido.Accept(); };
        servidor.Log += linha => { if (linha.EndsWith("desconectou")) saiu.TrySetResult(); };
        servidor.Start();

        var (idOutro, confiancaOutro, ajustesOutro) = Lado("notebook");
        var requerente = new PairRequester(idOutro, confiancaOutro, ajustesOutro);
        await requerente.RequestAsync(IPAddress.Loopback.ToString(), servidor.Port, null, _ => { }, desistiu.Token);
        await saiu.Task.WaitAsync(TimeSpan.FromSeconds(10));

        var tentativa = await requerente.RequestAsync(IPAddress.Loopback.ToString(), servidor.Port, null, _ => { });
        Assert.Equal(PairOutcome.Accepted, tentativa.Outcome);
    }

    [Fact]
    public void AChunkReceivedTwiceDoesNotCloseItsFileBeforeTheRestArrives()
    {
        byte[] conteudo = [1, 2, 3, 4, 5, 6, 7, 8];
        var oferta = new TransferOffer("t", "Telefone", [new OfferedFile("a.bin", 8, "application/octet-stream", "")], 8);
        using var entrada = new IncomingTransfer(oferta, _pasta);

        entrada.Write(new BulkChunk(0, 0, conteudo[..4]));
        entrada.Write(new BulkChunk(0, 0, conteudo[..4]));
        Assert.Null(entrada.Complete(0, System.Buffers.Text.Base64Url.EncodeToString(SHA256.HashData(conteudo))));
        Assert.Equal(FileOutcome.Ok, entrada.Write(new BulkChunk(0, 4, conteudo[4..]))?.Outcome);
        Assert.Equal(conteudo, File.ReadAllBytes(Path.Combine(_pasta, "a.bin")));
    }

    [Fact]
    public void AHashThatOutlastsThePatienceStillLeavesTheRenameItsRetries()
    {
        byte[] conteudo = [1, 2, 3];
        var oferta = new TransferOffer("t", "Telefone", [new OfferedFile("b.bin", 3, "application/octet-stream", "")], 3);
        // A folder holding the final name for a moment makes the rename fail as a scanner's lock does,
        // and any hash takes longer than one tick of patience.
        var preso = Directory.CreateDirectory(Path.Combine(_pasta, "b.bin"));
        using var entrada = new IncomingTransfer(oferta, _pasta) { EndPatience = TimeSpan.FromTicks(1) };
        entrada.Log = linha => { if (linha.Contains("dar o nome definitivo falhou")) preso.Delete(); };

        entrada.Write(new BulkChunk(0, 0, conteudo));
        Assert.Equal(FileOutcome.Ok, entrada.Complete(0, System.Buffers.Text.Base64Url.EncodeToString(SHA256.HashData(conteudo)))?.Outcome);
        Assert.Equal(conteudo, File.ReadAllBytes(Path.Combine(_pasta, "b.bin")));
    }

    [Fact]
    public async Task ControlChannelDeliversWholeFramesAndClosesOnACutOne()
    {
        var hello = Framing.Encode(FrameType.Control, Envelope.Create("session.hello", new { role = "control" }).ToBytes());
        var cortado = Framing.Encode(FrameType.Bulk, new byte[100])[..20];
        var primeiro = await ControlChannel.ReadFirstFrameAsync(new MemoryStream([.. hello, .. cortado]), default);
        Assert.Equal("session.hello", primeiro.Hello?.Type);
        Assert.Equal(cortado, primeiro.Leftover.ToArray());

        var recebidas = new List<string>();
        Exception? fim = null;
        using var canal = new ControlChannel(new MemoryStream(cortado), primeiro.Bytes);
        canal.MessageReceived += e => recebidas.Add(e.Type);
        canal.BulkReceived += _ => recebidas.Add("bulk");
        canal.Closed += e => fim = e;
        await canal.RunAsync(default);

        Assert.Equal(["session.hello"], recebidas);
        Assert.IsType<EndOfStreamException>(fim);
    }

    [Fact]
    public async Task ControlChannelRefusesAnAbsurdLength()
    {
        var cabecalho = new byte[5];
        BinaryPrimitives.WriteUInt32BigEndian(cabecalho, Framing.MaxPayload + 1u);
        cabecalho[4] = (byte)FrameType.Control;
        await Assert.ThrowsAsync<FramingException>(() => ControlChannel.ReadFirstFrameAsync(new MemoryStream(cabecalho), default));
    }

    [Fact]
    public void LicenceDecisionKeepsTrialExpiryRevocationAndForeignCertificates()
    {
        var inicio = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
        var estado = new LicenseState { TrialStartedAt = inicio };

        Assert.IsType<Entitlement.Trial>(Entitlement.Decidir(estado, "chave", inicio.AddDays(1)));
        Assert.IsType<Entitlement.TrialExpired>(Entitlement.Decidir(estado, "chave", inicio + LicensePolicy.TrialDuration));

        // A certificate that does not verify here (another machine's, or forged) grants nothing.
        estado.Certificate = "eyJhbGciOiJFZERTQSJ9.eyJpbnN0YWxsS2V5Ijoib3V0cmEifQ.c2lnbmF0dXJh";
        Assert.IsType<Entitlement.TrialExpired>(Entitlement.Decidir(estado, "chave", inicio + LicensePolicy.TrialDuration));

        estado.Revocation = RevocationReason.Deactivated;
        Assert.IsType<Entitlement.Revoked>(Entitlement.Decidir(estado, "chave", inicio.AddDays(1)));
    }

    [Fact]
    public void AppcastKeepsOnlyItemsOnTheFeedsHostOverHttpsAndChoosesTheNewestInstallable()
    {
        var feed = new Uri("https://updates.obvevo.example/appcast.xml");
        var assinatura = Convert.ToBase64String(new byte[64]);
        string Item(string versao, string url, string minimo = "10.0") =>
            $"""<item><title>{versao}</title><sparkle:version>{versao}</sparkle:version><sparkle:minimumSystemVersion>{minimo}</sparkle:minimumSystemVersion><enclosure url="{url}" length="10" sparkle:edSignature="{assinatura}"/></item>""";
        var xml = $"""
            <rss xmlns:sparkle="{AppcastDoWindows.NamespaceDoSparkle}"><channel>
            {Item("1.2.0", "https://updates.obvevo.example/Obvevo-1.2.0.exe")}
            {Item("1.3.0", "https://updates.obvevo.example/Obvevo-1.3.0.exe", "10.0.22000")}
            {Item("1.4.0", "http://updates.obvevo.example/Obvevo-1.4.0.exe")}
            {Item("1.5.0", "https://elsewhere.example/Obvevo-1.5.0.exe")}
            </channel></rss>
            """;

        var itens = AppcastDoWindows.Ler(xml, feed);
        Assert.Equal(["1.2.0", "1.3.0"], itens.Select(i => i.Versao.ToString()));

        var atual = new VersaoDeMarketing(1, 1, 0);
        Assert.Equal((DesfechoDaBusca.VersaoNova, "1.2.0"), Par(AppcastDoWindows.Escolher(itens, atual, new Version(10, 0, 19045))));
        Assert.Equal((DesfechoDaBusca.VersaoNova, "1.3.0"), Par(AppcastDoWindows.Escolher(itens, atual, new Version(10, 0, 22631))));
        Assert.Equal(DesfechoDaBusca.EstaAtualizado, AppcastDoWindows.Escolher(itens, new VersaoDeMarketing(1, 3, 0), new Version(10, 0, 22631)).Item1);
        Assert.Equal(DesfechoDaBusca.SistemaAntigo, AppcastDoWindows.Escolher([itens[1]], atual, new Version(10, 0, 19045)).Item1);
        Assert.Null(AppcastDoWindows.Ler("not xml", feed));

        static (DesfechoDaBusca, string?) Par((DesfechoDaBusca D, ItemDoAppcast I) r) => (r.D, r.I?.Versao.ToString());
    }

    [Fact]
    public void TrustStoreSurvivesAReload()
    {
        var arquivo = Path.Combine(_pasta, "trusted.json");
        var fingerprint = Enumerable.Range(0, 32).Select(i => (byte)i).ToArray();
        var par = new TrustedPeer(DeviceId.FromFingerprint(fingerprint), Convert.ToHexStringLower(fingerprint),
            "Tablet", "android", DateTimeOffset.UnixEpoch);
        new TrustStore(arquivo).Add(par);

        var relido = new TrustStore(arquivo);
        Assert.Equal(par, relido.Find(fingerprint) with { UsbSerials = null });
        Assert.True(relido.Remove(par.FingerprintHex));
        Assert.Empty(new TrustStore(arquivo).All);
    }

    [Fact]
    public void WirePayloadsAreReadBackByTheirOwnReaders()
    {
        static System.Text.Json.Nodes.JsonNode? Ida(string tipo, object payload) =>
            Envelope.Parse(Envelope.Create(tipo, payload).ToBytes()).Payload;

        var push = new ClipboardPush("c1", "olá", Truncated: true, Manual: true, Sensitive: true);
        Assert.Equal(push, ClipboardPush.Ler(Ida("clipboard.push", push.ParaFio())));
        var ack = new ClipboardAck("c1", false, ClipboardAckReasons.TooLarge);
        Assert.Equal(ack, ClipboardAck.Ler(Ida("clipboard.ack", ack.ParaFio())));
        var inicio = new DragStart(Guid.NewGuid().ToString(), "quadro.png", 42, new DragScreen(423.33, 264.58));
        Assert.Equal(inicio, DragMessage.Ler("drag.start", Ida(inicio.Type, inicio.ParaFio())));
    }
}
