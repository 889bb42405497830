using System.Threading.Channels;
using Obvevo.Core.Identity;
using Obvevo.Core.Protocol;
using Obvevo.Core.Settings;
using Obvevo.Core.Transport;
using Obvevo.Mirror;

namespace Obvevo.Tests;

public sealed class MirrorTests : IDisposable
{
    private readonly string _pasta = Directory.CreateTempSubdirectory("obvevo-mirror-").FullName;
    private readonly TrustStore _confianca;
    private readonly ControlServer _pc;

    public MirrorTests()
    {
        _confianca = new TrustStore(Path.Combine(_pasta, "trusted.json"));
        _pc = new ControlServer(DeviceIdentity.LoadOrCreate(Path.Combine(_pasta, "pc.pfx")), _confianca,
            new AppSettings(Path.Combine(_pasta, "settings.json")));
    }

    public void Dispose()
    {
        _pc.Dispose();
        Directory.Delete(_pasta, recursive: true);
    }

    /// <summary>A paired phone on loopback with a control session open to the PC's server.</summary>
    private async Task<(string Id, ControlChannel Canal, ChannelReader<Envelope> Recebidas)> TelefoneAsync()
    {
        var telefone = DeviceIdentity.Generate();
        _confianca.Add(new TrustedPeer(telefone.DeviceId, Convert.ToHexStringLower(telefone.Fingerprint),
            "Telefone", "android", DateTimeOffset.UtcNow));
        _pc.Start();
        var (aberto, _) = await Telefone.AbrirAsync(telefone, _pc.Port);
        return (aberto.Id, aberto.Canal, aberto.Recebidas);
    }

    /// <summary>The next mirror.* or control.* message the phone got.</summary>
    private static async Task<Envelope> Proxima(ChannelReader<Envelope> fila)
    {
        using var prazo = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        while (true)
        {
            var e = await fila.ReadAsync(prazo.Token);
            if (e.Type.StartsWith("mirror.", StringComparison.Ordinal) || e.Type.StartsWith("control.", StringComparison.Ordinal))
                return e;
        }
    }

    [Fact]
    public async Task RemoteControlAsksFollowsTheAnswerAndStopsOnce()
    {
        var (id, _, recebidas) = await TelefoneAsync();
        var controle = new RemoteControl(_pc, id, "m1");
        var respostas = new List<(bool, string?)>();
        var paradas = new List<string?>();
        controle.Answered += (sim, motivo) => respostas.Add((sim, motivo));
        controle.Stopped += paradas.Add;
        Envelope Do(string tipo, object corpo) => Envelope.Create(tipo, corpo);

        Assert.True(controle.Request());
        Assert.Equal(controle.ControlId, (await Proxima(recebidas)).Field("controlId"));
        controle.Handle(Do("control.response", new { controlId = "outro", accept = true }));
        controle.Handle(Do("control.response", new { controlId = controle.ControlId, accept = false, reason = "service_disabled" }));
        controle.Stop("mirror_ended");
        controle.Handle(Do("control.response", new { controlId = controle.ControlId, accept = true }));
        Assert.True(controle.IsActive);
        controle.Stop();
        controle.Stop();
        Assert.False(controle.IsActive);
        controle.Request();
        // Only the active Stop went out, and only once.
        var seguintes = new[] { await Proxima(recebidas), await Proxima(recebidas) };
        Assert.Equal(["control.stop:user", "control.request:"], seguintes.Select(e => $"{e.Type}:{e.Field("reason")}"));

        controle.Handle(Do("control.response", new { controlId = controle.ControlId, accept = true }));
        controle.Handle(Do("control.stop", new { controlId = controle.ControlId, reason = "rate_limited" }));
        Assert.False(controle.IsActive);
        Assert.Equal([(false, "Ligue o Obvevo em Configurações › Acessibilidade no aparelho."), (true, null), (true, null)], respostas);
        Assert.Equal(["Eventos demais, rápido demais — o aparelho cortou o controle."], paradas);
    }

    [Fact]
    public async Task MirrorSessionEndsWithItsMessageWhenThePhoneIsAbsentOrDeclines()
    {
        var ausente = new MirrorSession(_pc, "ausente");
        string? motivo = "";
        ausente.Ended += m => motivo = m;
        Assert.False(ausente.Start());
        Assert.Equal((MirrorPhase.Ended, "o aparelho não está conectado"), (ausente.Phase, motivo));

        var (id, canal, recebidas) = await TelefoneAsync();
        await using var sessao = new MirrorSession(_pc, id);
        var fases = new List<MirrorPhase>();
        var fim = new TaskCompletionSource<string?>();
        sessao.PhaseChanged += fases.Add;
        sessao.Ended += m => fim.TrySetResult(m);
        Assert.True(sessao.Start());
        var pedido = await Proxima(recebidas);
        Assert.Equal(("mirror.request", sessao.MirrorId), (pedido.Type, pedido.Field("mirrorId")));

        // A reply carrying another session's id changes nothing; the device's refusal ends this one.
        await canal.SendAsync(Envelope.Create("mirror.response", new { mirrorId = "outra", accept = true }), default);
        await canal.SendAsync(Envelope.Create("mirror.response", new { mirrorId = sessao.MirrorId, accept = false, reason = "busy" }), default);
        Assert.Equal("Já existe um espelhamento em andamento.", await fim.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal([MirrorPhase.Requesting, MirrorPhase.Ended], fases);
    }
}
