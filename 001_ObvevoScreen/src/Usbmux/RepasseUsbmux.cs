using System.Net;
using System.Net.Sockets;

namespace Obvevo.Screen.Usbmux;

/// <summary>
/// Uma ponte de um pedido do <c>usbmuxd</c>: num lado o <c>Socket</c> que a Apple abriu ate o
/// iPad, no outro um soquete local ligado a porta de loopback.
///
/// Byte que entra num lado sai do outro. As duas contagens dizem quanto passou em cada sentido.
/// </summary>
public sealed class RepasseUsbmux : IDisposable
{
    /// <summary>
    /// O tanto que cada leitura traz de uma vez.
    /// </summary>
    public const int TamanhoDoBuffer = 64 * 1024;

    /// <summary>
    /// O quanto espero pelo lado que sobrou depois que um fechou, para a leitura que tenha ficado
    /// pegar o ultimo bocado sem me prender à toa num pedido que ninguem vai encerrar.
    /// </summary>
    public static readonly TimeSpan EsperaPeloOutroLado = TimeSpan.FromSeconds(2);

    private readonly Socket _tunel;
    private readonly Socket _pc;
    private readonly Action<int> _soltar;
    private readonly CancellationTokenSource _fechar = new();

    private long _paraOPc;
    private long _paraOIPad;
    private int _fechado;

    /// <param name="tunel">O <c>Socket</c> do <c>usbmuxd</c>, depois do <c>OK</c> dele.</param>
    /// <param name="pc">O soquete local, já conectado na porta de loopback.</param>
    /// <param name="porta">A porta local do soquete <paramref name="pc"/>.</param>
    /// <param name="soltar">Chamado uma vez, com o numero da porta, quando acabar.</param>
    private RepasseUsbmux(Socket tunel, Socket pc, int porta, Action<int> soltar)
    {
        _tunel = tunel;
        _pc = pc;
        PortaLocal = porta;
        _soltar = soltar;
        // Copying starts here, so the object that AbrirAsync returns is already relaying.
        Fim = CorrerAsync();
    }

    /// <summary>A porta local do soquete do lado do PC.</summary>
    public int PortaLocal { get; }

    /// <summary>Vira quando os dois sentidos se esgotaram e os dois soquetes foram fechados.</summary>
    public Task Fim { get; }

    public long BytesParaOPc => Interlocked.Read(ref _paraOPc);

    public long BytesParaOIPad => Interlocked.Read(ref _paraOIPad);

    /// <summary>
    /// Abre a ponte: reserva uma porta local, avisa o <paramref name="registrar"/> com o numero
    /// dela e so depois conecta no loopback em <paramref name="portaDoLoopback"/>. Se algo falhar,
    /// os dois soquetes sao fechados e a porta registrada e solta.
    /// </summary>
    /// <returns>A ponte rodando; o dono e quem a soltar pelo <see cref="Dispose"/>.</returns>
    public static async Task<RepasseUsbmux> AbrirAsync(
        Socket tunel,
        int portaDoLoopback,
        Action<int> registrar,
        Action<int> soltar,
        CancellationToken ct)
    {
        var pc = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        var porta = 0;
        var registrou = false;
        try
        {
            tunel.NoDelay = true;
            pc.NoDelay = true;

            // Binding to port 0 lets the system pick the local port, so the number is known before
            // connecting.
            pc.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            porta = ((IPEndPoint)pc.LocalEndPoint!).Port;

            // This is registered before ConnectAsync, so whoever accepts on portaDoLoopback can
            // already find the port when the connection arrives.
            registrar(porta);
            registrou = true;

            await pc.ConnectAsync(new IPEndPoint(IPAddress.Loopback, portaDoLoopback), ct)
                .ConfigureAwait(false);

            return new RepasseUsbmux(tunel, pc, porta, soltar);
        }
        catch
        {
            pc.Dispose();
            // The tunnel is disposed on failure as well. Once it is passed in, this method owns it
            // until the bridge takes it.
            tunel.Dispose();
            // Only a port that reached registrar is released.
            if (registrou) soltar(porta);
            throw;
        }
    }

    public void Dispose() => Fechar();

    /// <summary>
    /// Os dois sentidos rodam juntos. Quando um lado termina normalmente, o outro ainda tem a sua
    /// leitura pendente; fica um instante de folga para ela pegar o ultimo bocado, e depois os
    /// dois soquetes sao fechados.
    /// </summary>
    private async Task CorrerAsync()
    {
        var ct = _fechar.Token;
        var subida = Task.Run(() => CopiarAsync(_tunel, _pc, ParaOPc, ct));
        var descida = Task.Run(() => CopiarAsync(_pc, _tunel, ParaOIPad, ct));

        var primeiro = await Task.WhenAny(subida, descida).ConfigureAwait(false);
        var outro = ReferenceEquals(primeiro, subida) ? descida : subida;

        // True means the first side ended with FIN, and the other side then gets up to
        // EsperaPeloOutroLado to drain. After an error, both sockets are closed at once.
        if (await primeiro.ConfigureAwait(false))
        {
            await Task.WhenAny(outro, Task.Delay(EsperaPeloOutroLado, CancellationToken.None))
                .ConfigureAwait(false);
        }

        Fechar();
        // CopiarAsync catches everything and returns false, so this wait never throws.
        await Task.WhenAll(subida, descida).ConfigureAwait(false);
    }

    private void ParaOPc(int n) => Interlocked.Add(ref _paraOPc, n);

    private void ParaOIPad(int n) => Interlocked.Add(ref _paraOIPad, n);

    /// <summary>
    /// Encerra a ponte fechando os dois soquetes: o que estiver em <c>ReceiveAsync</c> acorda com
    /// o erro e a sua volta termina.
    /// </summary>
    private void Fechar()
    {
        // Dispose and CorrerAsync both end here. The exchange lets only the first caller close the
        // sockets and call soltar, so soltar runs once.
        if (Interlocked.Exchange(ref _fechado, 1) != 0) return;

        try { _fechar.Cancel(); } catch (ObjectDisposedException) { }
        _pc.Dispose();
        _tunel.Dispose();
        _soltar(PortaLocal);
    }

    private static async Task<bool> CopiarAsync(
        Socket de,
        Socket para,
        Action<int> contar,
        CancellationToken ct)
    {
        var buffer = new byte[TamanhoDoBuffer];
        try
        {
            while (true)
            {
                var lidos = await de.ReceiveAsync(buffer, SocketFlags.None, ct).ConfigureAwait(false);
                if (lidos == 0)
                {
                    // FIN: repassa o fim do envio para o outro lado.
                    para.Shutdown(SocketShutdown.Send);
                    return true;
                }

                await ClienteUsbmux.EnviarAsync(para, buffer.AsMemory(0, lidos), ct).ConfigureAwait(false);
                // Bytes are counted after the send completes, so the totals cover only what was
                // handed to the other socket.
                contar(lidos);
            }
        }
        catch (Exception)
        {
            // Soquete desfeito no outro lado, ou a ponte foi fechada: acabar e isto.
            return false;
        }
    }
}
