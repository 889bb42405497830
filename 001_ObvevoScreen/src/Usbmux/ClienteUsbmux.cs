using System.Net;
using System.Net.Sockets;

namespace Obvevo.Screen.Usbmux;

/// O que o <c>usbmuxd</c> respondeu a um Connect: a conexão ou o motivo.
/// <c>null</c> no <see cref="Tunel"/> quer dizer que ele não abriu nada.
public sealed record ConexaoUsbmux(int Resultado, Socket? Tunel)
{
    /// Se o túnel abriu: o <c>Result</c> 0.
    public bool Aberta => Tunel is not null;
}

/// <summary>
/// Fala o protocolo do usbmux com o serviço do Windows ou com o daemon do Linux/macOS:
/// TCP em <c>127.0.0.1:27015</c>.
///
/// Só conversa; não sabe nada sobre cabo, ritmo nem screensocket. O socket de um
/// <see cref="ConectarAsync"/> que deu certo volta intacto no <see cref="ConexaoUsbmux.Tunel"/>.
/// </summary>
public sealed class ClienteUsbmux
{
    /// <summary>
    /// Incremented before use, so the first tag is 1. The uint cast keeps it valid after the int
    /// wraps.
    /// </summary>
    private int _tag;

    public ClienteUsbmux(IPEndPoint? servico = null, TimeSpan? prazo = null)
    {
        Servico = servico ?? ServicoPadrao;
        // The same deadline covers the TCP connect and each reply, not the whole request.
        Prazo = prazo ?? TimeSpan.FromSeconds(5);
    }

    public static IPEndPoint ServicoPadrao => new(IPAddress.Loopback, ProtocoloUsbmux.PortaDoServico);

    public IPEndPoint Servico { get; }

    /// Quanto o usbmux tem para aceitar a conexão e responder a cada pergunta.
    public TimeSpan Prazo { get; }

    /// <summary>Os aparelhos ligados ao usbmux.</summary>
    /// <exception cref="IOException">O usbmux não respondeu no prazo, ou recusou o pedido.</exception>
    public async Task<IReadOnlyList<AparelhoUsbmux>> ListarAsync(CancellationToken ct)
    {
        // Every request opens its own connection to the usbmux and closes it afterwards.
        using var s = await AbrirAsync(ct).ConfigureAwait(false);
        var msg = await DispararAsync(s, ProtocoloUsbmux.ListDevices(ProximaTag()), ct).ConfigureAwait(false);
        if (msg is MensagemUsbmux.Lista lista) return lista.Aparelhos;
        if (msg is MensagemUsbmux.Resultado refugo) throw new IOException($"ListDevices recusado: {ProtocoloUsbmux.NomeDoResultado(refugo.Numero)}");
        throw new FormatException($"resposta do ListDevices sem DeviceList: {Descrever(msg)}");
    }

    /// <summary>O BUID do usbmux: o identificador da instalação.</summary>
    public async Task<string?> LerBuidAsync(CancellationToken ct)
    {
        using var s = await AbrirAsync(ct).ConfigureAwait(false);
        var msg = await DispararAsync(s, ProtocoloUsbmux.ReadBuid(ProximaTag()), ct).ConfigureAwait(false);
        // Null when the reply is of another kind, has no BUID, or the BUID is not a string.
        return msg is MensagemUsbmux.Outra outra && outra.Plist.TryGetValue("BUID", out var buid) ? buid as string : null;
    }

    /// <summary>
    /// Abre a conversa e manda o <c>Listen</c>: dali em diante o socket entrega os eventos
    /// do usbmux.
    /// </summary>
    public async Task<EscutaUsbmux> EscutarAsync(CancellationToken ct)
    {
        // No using here: on success the socket is handed to EscutaUsbmux; on any failure it is
        // closed.
        var s = await AbrirAsync(ct).ConfigureAwait(false);
        try
        {
            var msg = await DispararAsync(s, ProtocoloUsbmux.Listen(ProximaTag()), ct).ConfigureAwait(false);
            if (msg is not MensagemUsbmux.Resultado resultado || resultado.Numero != ProtocoloUsbmux.ResultadoOk)
                throw new IOException($"Listen recusado: {Descrever(msg)}");
            return new EscutaUsbmux(s);
        }
        catch
        {
            s.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Pede o <c>Connect</c> do aparelho até a porta do iPad.
    /// </summary>
    /// <exception cref="IOException">O usbmux não respondeu no prazo, ou o protocolo veio errado.</exception>
    public async Task<ConexaoUsbmux> ConectarAsync(long deviceId, ushort porta, CancellationToken ct)
    {
        // The socket stays open only when Result is 0, and then it is the tunnel and the caller
        // owns it. Otherwise it is closed here and Tunel is null, so Aberta equals Result 0.
        var s = await AbrirAsync(ct).ConfigureAwait(false);
        try
        {
            var msg = await DispararAsync(s, ProtocoloUsbmux.Connect(ProximaTag(), deviceId, porta), ct).ConfigureAwait(false);
            if (msg is not MensagemUsbmux.Resultado resposta)
                throw new FormatException($"resposta do Connect sem Result: {Descrever(msg)}");
            if (resposta.Numero != ProtocoloUsbmux.ResultadoOk) { s.Dispose(); return new ConexaoUsbmux(resposta.Numero, null); }
            return new ConexaoUsbmux(resposta.Numero, s);
        }
        catch
        {
            s.Dispose();
            throw;
        }
    }

    // --- A conversa ------------------------------------------------------------------

    /// Uma tag por pergunta.
    internal uint ProximaTag() => (uint)Interlocked.Increment(ref _tag);

    private async Task<Socket> AbrirAsync(CancellationToken ct)
    {
        var s = new Socket(Servico.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try
        {
            using var prazo = CancellationTokenSource.CreateLinkedTokenSource(ct);
            prazo.CancelAfter(Prazo);
            await s.ConnectAsync(Servico, prazo.Token).ConfigureAwait(false);
            return s;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            s.Dispose();
            throw new SocketException((int)SocketError.TimedOut);
        }
        catch
        {
            s.Dispose();
            throw;
        }
    }

    private async Task<MensagemUsbmux> DispararAsync(Socket s, ReadOnlyMemory<byte> bytes, CancellationToken ct)
    {
        await EnviarAsync(s, bytes, ct).ConfigureAwait(false);
        return await LerComPrazoAsync(s, ct).ConfigureAwait(false);
    }

    private async Task<MensagemUsbmux> LerComPrazoAsync(Socket s, CancellationToken ct)
    {
        using var prazo = CancellationTokenSource.CreateLinkedTokenSource(ct);
        prazo.CancelAfter(Prazo);
        try { return (await LerMensagemAsync(s, prazo.Token).ConfigureAwait(false)).Mensagem; }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new IOException($"o usbmux não respondeu em {Prazo.TotalSeconds:0} s");
        }
    }

    internal static async Task EnviarAsync(Socket s, ReadOnlyMemory<byte> bytes, CancellationToken ct)
    {
        // SendAsync may accept only part of the buffer, so the rest is sent in a loop.
        while (!bytes.IsEmpty)
            bytes = bytes[await s.SendAsync(bytes, SocketFlags.None, ct).ConfigureAwait(false)..];
    }

    internal static async Task<(CabecalhoUsbmux Cabecalho, MensagemUsbmux Mensagem)> LerMensagemAsync(Socket s, CancellationToken ct)
    {
        var cab = new byte[CabecalhoUsbmux.Bytes];
        await LerExatoAsync(s, cab, ct).ConfigureAwait(false);
        var cabecalho = CabecalhoUsbmux.Ler(cab);
        // Tamanho includes the 16-byte header, so 16 means an empty body. Anything above 1 MiB is
        // rejected before allocating.
        if (cabecalho.Tamanho < CabecalhoUsbmux.Bytes || cabecalho.Tamanho > ProtocoloUsbmux.TamanhoMaximo)
            throw new FormatException($"cabeçalho do usbmux com tamanho {cabecalho.Tamanho}");
        var corpo = new byte[cabecalho.Tamanho - CabecalhoUsbmux.Bytes];
        await LerExatoAsync(s, corpo, ct).ConfigureAwait(false);
        // By now the body has been read in full, so an unreadable one becomes Ilegivel. The stream
        // stays aligned on the next header.
        try { return (cabecalho, ProtocoloUsbmux.Interpretar(cabecalho, corpo)); }
        catch (FormatException erro) { return (cabecalho, new MensagemUsbmux.Ilegivel(erro.Message)); }
    }

    internal static async Task LerExatoAsync(Socket s, Memory<byte> destino, CancellationToken ct)
    {
        while (!destino.IsEmpty)
        {
            var recebidos = await s.ReceiveAsync(destino, SocketFlags.None, ct).ConfigureAwait(false);
            // Zero bytes means the peer closed the connection; without this check the loop would
            // never end.
            if (recebidos == 0) throw new IOException("o usbmux fechou a conexão");
            destino = destino[recebidos..];
        }
    }

    private static string Descrever(MensagemUsbmux m) => m switch
    {
        MensagemUsbmux.Resultado r => $"Result {r.Numero} ({ProtocoloUsbmux.NomeDoResultado(r.Numero)})",
        MensagemUsbmux.Outra o => "MessageType " + (o.Tipo ?? "(nenhum)"),
        MensagemUsbmux.Ilegivel i => "ilegível: " + i.Motivo,
        _ => m.GetType().Name,
    };
}

/// <summary>
/// A conversa que o <c>Listen</c> deixou aberta: o usbmux manda um evento por
/// aparelho que mexe.
/// </summary>
public sealed class EscutaUsbmux : IDisposable
{
    private readonly Socket _socket;

    internal EscutaUsbmux(Socket socket) { _socket = socket; }

    /// O próximo evento do usbmux, sem prazo.
    public async Task<MensagemUsbmux> ProximaAsync(CancellationToken ct) =>
        (await ClienteUsbmux.LerMensagemAsync(_socket, ct).ConfigureAwait(false)).Mensagem;

    public void Dispose() => _socket.Dispose();
}
