/*
 * Runs the PC's real ControlServer on loopback against a phone played from the test side with
 * Core's MutualTls, ControlChannel and the Telefone helper. Each test gets its own temp folder,
 * fresh identities, a trust store already holding the phone, and a started server. The phone
 * either dials the server itself through Telefone.AbrirAsync, or listens while a PeerLink dials it
 * through Escutar and AtenderAsync. File tests follow the offer, response, bulk token, bulk chunks
 * and transfer.complete order, and check the results by bytes and SHA-256.
 */
using System.Buffers.Text;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Channels;
using Obvevo.App.ViewModels;
using Obvevo.Core.Discovery;
using Obvevo.Core.Identity;
using Obvevo.Core.Protocol;
using Obvevo.Core.Settings;
using Obvevo.Core.Transport;

namespace Obvevo.Tests;

/// <summary>A paired phone and the PC's server on loopback: files both ways, notifications, forget, reconnect.</summary>
public sealed class PareadoTests : IDisposable
{
    private static readonly string[] Nomes = ["nota.txt", "foto.bin"];
    /// <summary>
    /// Index i of Nomes pairs with Conteudos[i]: a short UTF-8 text and 300,000 random bytes, so
    /// both a tiny and a larger payload cross the byte channel.
    /// </summary>
    private static readonly byte[][] Conteudos = ["olá"u8.ToArray(), RandomNumberGenerator.GetBytes(300_000)];

    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder, trust file,
    /// downloads folder and server.
    /// </summary>
    private readonly string _pasta = Directory.CreateTempSubdirectory("obvevo-pareado-").FullName;
    private readonly DeviceIdentity _idPc = DeviceIdentity.Generate();
    private readonly DeviceIdentity _idTelefone = DeviceIdentity.Generate();
    private readonly TrustStore _confianca;
    private readonly TrustedPeer _telefone;
    private readonly ControlServer _pc;

    public PareadoTests()
    {
        _confianca = new TrustStore(Path.Combine(_pasta, "trusted.json"));
        // The fingerprint is stored as lowercase hex, and the forget test later looks the phone up
        // again by that same fingerprint.
        _telefone = new TrustedPeer(_idTelefone.DeviceId, Convert.ToHexStringLower(_idTelefone.Fingerprint),
            "Telefone", "android", DateTimeOffset.UtcNow);
        _confianca.Add(_telefone);
        // Downloads go under the temp folder, so the receive test can list exactly what the server
        // wrote.
        _pc = new ControlServer(_idPc, _confianca, new AppSettings(Path.Combine(_pasta, "settings.json"))
        {
            DownloadsPath = Path.Combine(_pasta, "baixados"),
        }) { HandlesNotificationMirror = true };
        // The server must be listening before any test reads _pc.Port and dials it.
        _pc.Start();
    }

    public void Dispose()
    {
        // The server is disposed before the folder that holds its trust, settings and download
        // files is deleted.
        _pc.Dispose();
        Directory.Delete(_pasta, recursive: true);
    }

    /// <summary>The phone listens as the Android app does after a reboot, and the PC's link hears of it.</summary>
    private TcpListener Escutar(PeerLink ligacoes)
    {
        // Port 0 lets the OS pick a free port, which is read back from LocalEndpoint for the
        // discovery record.
        var escuta = new TcpListener(IPAddress.Loopback, 0);
        escuta.Start();
        // The record announces the phone as an Android host at loopback and that port, which is
        // what the PeerLink is expected to dial.
        ligacoes.Noticed(new DiscoveredDevice(new DiscoveryRecord(1, _idTelefone.DeviceId, _idTelefone.Fingerprint,
            "Telefone", DevicePlatform.Android, ServiceRole.Host), "Telefone", [IPAddress.Loopback],
            ((IPEndPoint)escuta.LocalEndpoint).Port));
        return escuta;
    }

    /// <summary>The phone accepts the PC's next dial and answers each message with what resposta gives.</summary>
    private async Task<ControlChannel> AtenderAsync(TcpListener escuta, Func<Envelope, Envelope?> resposta)
    {
        // The TCP connection is taken first, then the TLS handshake runs as the phone, expecting
        // the PC's fingerprint.
        var par = await MutualTls.AcceptAsync(_idTelefone, await escuta.AcceptTcpClientAsync(), _idPc.Fingerprint);
        var canal = new ControlChannel(par.Stream);
        // A null from resposta sends nothing, and replies are sent without being awaited inside
        // the event.
        canal.MessageReceived += e => { if (resposta(e) is { } r) _ = canal.SendAsync(r, default); };
        // The read loop runs in the background, so replies happen while the test goes on.
        _ = canal.RunAsync(default);
        return canal;
    }

    /// <summary>
    /// Passing hello.Id ties the ack to the hello it answers.
    /// </summary>
    private Envelope HelloAck(Envelope hello) => Envelope.Create("session.hello_ack",
        new { trusted = true, deviceId = _idTelefone.DeviceId, displayName = "Telefone" }, hello.Id);

    /// <summary>
    /// Base64url of the SHA-256 digest, the form the sha256 field of transfer.complete carries in
    /// both directions.
    /// </summary>
    private static string Sha256(byte[] bytes) => Base64Url.EncodeToString(SHA256.HashData(bytes));

    private static async Task<Envelope> OferecerAsync(Telefone telefone, string transferId)
    {
        await telefone.Canal.SendAsync(Envelope.Create("transfer.offer", new
        {
            transferId,
            files = Nomes.Select((nome, i) => new { name = nome, size = Conteudos[i].Length }),
        }), default);
        // Other message types arriving in between are skipped until the response shows up.
        return await telefone.Proxima("transfer.response");
    }

    [Fact]
    public async Task FilesFromThePhoneLandWhenAcceptedAndADeclinedOfferWritesNothing()
    {
        var terminada = new TaskCompletionSource<TransferFinishedEvent>();
        _pc.TransferFinished += e => terminada.TrySetResult(e);
        // Only the offer with id "aceita" is accepted, so the first offer is declined.
        _pc.OfferReceived += o => { if (o.Offer.TransferId == "aceita") o.Accept(); else o.Decline(); };
        var (telefone, _) = await Telefone.AbrirAsync(_idTelefone, _pc.Port);

        var recusa = await OferecerAsync(telefone, "recusada");
        Assert.Equal((false, "declined"), (recusa.Flag("accept"), recusa.Field("reason")));
        var aceite = await OferecerAsync(telefone, "aceita");
        Assert.True(aceite.Flag("accept"));
        // The bulkToken from the accepting response lets a second session join in the bulk role.
        var (bulk, _) = await Telefone.AbrirAsync(_idTelefone, _pc.Port, "bulk", aceite.Field("bulkToken"));
        for (var i = 0; i < Nomes.Length; i++)
        {
            // Each file goes as one chunk at offset 0, then a transfer.complete with its hash.
            await bulk.Canal.SendBulkAsync(Transfer.EncodeBulkChunk(new BulkChunk(i, 0, Conteudos[i])), default);
            await bulk.Canal.SendAsync(Envelope.Create("transfer.complete",
                new { transferId = "aceita", fileIndex = i, sha256 = Sha256(Conteudos[i]) }), default);
        }

        Assert.Equal("aceita", (await terminada.Task.WaitAsync(TimeSpan.FromSeconds(10))).TransferId);
        var baixados = Path.Combine(_pasta, "baixados");
        // Exactly the two names are present, which also shows the declined offer left no file
        // behind.
        Assert.Equal(Nomes.Order(), Directory.GetFiles(baixados).Select(Path.GetFileName).Order());
        Assert.Equal(Conteudos, Nomes.Select(n => File.ReadAllBytes(Path.Combine(baixados, n))));
    }

    [Fact]
    public async Task FilesSentToThePhoneArriveWithTheirBytesAndHashes()
    {
        var caminhos = Nomes.Select(nome => Path.Combine(_pasta, nome)).ToList();
        for (var i = 0; i < Nomes.Length; i++) File.WriteAllBytes(caminhos[i], Conteudos[i]);
        // Continuations run asynchronously, so the test does not resume inline inside the server's
        // Log callback.
        var esperando = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _pc.Log += linha => { if (linha.Contains("esperando o aparelho abrir")) esperando.TrySetResult(); };
        var (telefone, _) = await Telefone.AbrirAsync(_idTelefone, _pc.Port);

        // Not awaited yet, because the phone must answer the offer before the send can finish.
        var envio = _pc.SendFilesAsync(telefone.Id, caminhos);
        var oferta = await telefone.Proxima("transfer.offer");
        Assert.Equal(Nomes, oferta.Payload!["files"]!.AsArray().Select(f => (string?)f!["name"]));
        await telefone.Canal.SendAsync(Envelope.Create("transfer.response",
            new { accept = true, transferId = oferta.Field("transferId"), bulkToken = "subida" }, oferta.Id), default);
        // The phone opens its byte channel once the PC waits for it, as the PC takes the token from the answer.
        await esperando.Task.WaitAsync(TimeSpan.FromSeconds(10));
        var (bulk, _) = await Telefone.AbrirAsync(_idTelefone, _pc.Port, "bulk", "subida");
        // The channel delivers every chunk before the transfer.complete of the last file.
        var completos = new[] { await bulk.Proxima("transfer.complete"), await bulk.Proxima("transfer.complete") };
        var recebidos = Nomes.Select(_ => new List<byte>()).ToArray();
        // TryRead only drains what is already queued, which is complete given the ordering noted
        // above.
        while (bulk.Bulk.TryRead(out var quadro))
        {
            var trecho = Transfer.DecodeBulkChunk(quadro);
            recebidos[trecho.FileIndex].AddRange(trecho.Bytes);
        }
        Assert.Equal(Conteudos, recebidos.Select(r => r.ToArray()));
        Assert.Equal(Conteudos.Select(Sha256), completos.Select(c => c.Field("sha256")));
        // A null result is a send that succeeded; the refused-channel test expects non-null.
        Assert.Null(await envio);
    }

    [Fact]
    public async Task ASendWhoseByteChannelThePhoneRefusesIsNotReportedAsDelivered()
    {
        var caminho = Path.Combine(_pasta, Nomes[0]);
        File.WriteAllBytes(caminho, Conteudos[0]);
        // The PeerLink makes the PC dial the phone, as opposed to the phone dialing the server.
        using var ligacoes = new PeerLink(_idPc, _confianca, _pc);
        var conectado = new TaskCompletionSource();
        ligacoes.Changed += e => { if (e.Connected) conectado.TrySetResult(); };
        var escuta = Escutar(ligacoes);

        // The phone answers each connection the PC dials with what that connection asks for.
        using var controle = await AtenderAsync(escuta, e => e.Type switch
        {
            "session.hello" => HelloAck(e),
            "transfer.offer" => Envelope.Create("transfer.response",
                new { accept = true, transferId = e.Field("transferId"), bulkToken = "subida" }, e.Id),
            _ => null,
        });
        await conectado.Task.WaitAsync(TimeSpan.FromSeconds(15));
        var envio = _pc.SendFilesAsync(_idTelefone.DeviceId, [caminho]);
        // The second connection the PC dials is its byte channel, and the phone answers every
        // message on it with an unauthorized error.
        using var bulk = await AtenderAsync(escuta, e => Envelope.Error("unauthorized", "bulkToken desconhecido", false, e.Id));

        // A non-null result means the send is reported as failed, not delivered.
        Assert.NotNull(await envio.WaitAsync(TimeSpan.FromSeconds(15)));
        escuta.Stop();
    }

    [Fact]
    public async Task ThePhonesNotificationsAreShownAndRemoved()
    {
        var mostradas = new List<(string, string, NotificationMirror)>();
        var removida = new TaskCompletionSource<(string, string)>();
        _pc.NotificationMirrored += (id, nome, n) => mostradas.Add((id, nome, n));
        _pc.NotificationRemoved += (id, key) => removida.TrySetResult((id, key));
        var (telefone, _) = await Telefone.AbrirAsync(_idTelefone, _pc.Port);

        await telefone.Canal.SendAsync(Envelope.Create("notification.mirror", new
        {
            key = "k1", packageName = "com.chat", appName = "Chat", title = "Ana", body = "Chego às 8", postedAt = 1_700_000_000_000,
            truncated = true,
        }), default);
        await telefone.Canal.SendAsync(Envelope.Create("notification.removed", new { key = "k1" }), default);

        // The removal is awaited first; the mirror was sent earlier on the same channel, and the
        // next assertion expects exactly one shown notification.
        Assert.Equal((telefone.Id, "k1"), await removida.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal((telefone.Id, "Telefone", new NotificationMirror("k1", "com.chat", "Chat", "Ana", "Chego às 8",
            1_700_000_000_000, true)), Assert.Single(mostradas));
    }

    [Fact]
    public async Task AForgottenPhoneLeavesTheTrustListAndItsNextSessionIsNotTrusted()
    {
        using var ligacoes = new PeerLink(_idPc, _confianca, _pc);
        // Before forgetting, the server's ack marks the phone as trusted.
        Assert.True((await Telefone.AbrirAsync(_idTelefone, _pc.Port)).Ack.Flag("trusted"));

        // Only the trust store and the link's Forget are passed; the null arguments take no part
        // here.
        MainViewModel.EsquecerPar(_telefone, _confianca, null, ligacoes.Forget, null);

        Assert.Null(_confianca.Find(_idTelefone.Fingerprint));
        // A new session from the same identity is still acknowledged, but as not trusted.
        Assert.False((await Telefone.AbrirAsync(_idTelefone, _pc.Port)).Ack.Flag("trusted"));
    }

    [Fact]
    public async Task ThePcDialsAPairedAndroidPhoneAgainWhenItComesBackOnAnotherPort()
    {
        using var ligacoes = new PeerLink(_idPc, _confianca, _pc);
        // The unbounded channel keeps every Changed event in order, so each await reads the next
        // one.
        var eventos = Channel.CreateUnbounded<PeerLinkEvent>();
        ligacoes.Changed += e => eventos.Writer.TryWrite(e);
        async Task<bool> Conectado() =>
            (await eventos.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(15))).Connected;

        // The phone answers the PC's hello.
        var primeira = Escutar(ligacoes);
        var sessao = AtenderAsync(primeira, HelloAck);
        Assert.True(await Conectado());
        (await sessao).Close();
        primeira.Stop();
        Assert.False(await Conectado());

        // A new listener gets a different OS-chosen port, and Noticed announces it so the link
        // dials the phone again.
        var segunda = Escutar(ligacoes);
        sessao = AtenderAsync(segunda, HelloAck);
        Assert.True(await Conectado());
        (await sessao).Close();
        segunda.Stop();
    }
}
