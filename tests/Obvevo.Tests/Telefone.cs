using System.Net;
using System.Threading.Channels;
using Obvevo.Core.Identity;
using Obvevo.Core.Protocol;
using Obvevo.Core.Transport;

namespace Obvevo.Tests;

/// <summary>A phone's session to the PC's server on loopback, played with Core's own classes.</summary>
internal sealed record Telefone(DeviceIdentity Identidade, ControlChannel Canal, ChannelReader<Envelope> Recebidas,
    ChannelReader<byte[]> Bulk)
{
    public string Id => Identidade.DeviceId;

    /// <summary>Opens a session in that role and waits for the server's hello_ack.</summary>
    public static async Task<(Telefone Telefone, Envelope Ack)> AbrirAsync(DeviceIdentity identidade, int porta,
        string papel = "control", string? bulkToken = null)
    {
        var par = await MutualTls.ConnectAsync(identidade, IPAddress.Loopback.ToString(), porta);
        var canal = new ControlChannel(par.Stream);
        var recebidas = Channel.CreateUnbounded<Envelope>();
        var bulk = Channel.CreateUnbounded<byte[]>();
        canal.MessageReceived += e => recebidas.Writer.TryWrite(e);
        canal.BulkReceived += b => bulk.Writer.TryWrite(b);
        _ = canal.RunAsync(default);
        await canal.SendAsync(Envelope.Create("session.hello", new
        {
            role = papel, bulkToken, deviceId = identidade.DeviceId, displayName = "Telefone", platform = "android",
        }), default);
        var telefone = new Telefone(identidade, canal, recebidas.Reader, bulk.Reader);
        return (telefone, await telefone.Proxima("session.hello_ack"));
    }

    /// <summary>The next message of that type, within ten seconds.</summary>
    public async Task<Envelope> Proxima(string tipo)
    {
        using var prazo = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        while (true)
        {
            var e = await Recebidas.ReadAsync(prazo.Token);
            if (e.Type == tipo) return e;
        }
    }
}
