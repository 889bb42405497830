using System.Buffers.Binary;
using System.Text.Json;
using Obvevo.Core.Protocol;

namespace Obvevo.Core.Transport;

/// <summary>
/// O canal enquadrado sobre um fluxo já autenticado: mensagens de controle (<see cref="Envelope"/>)
/// e quadros de bytes (bulk) nos dois sentidos, com o framing de <see cref="Framing"/>.
/// </summary>
public sealed class ControlChannel : IDisposable
{
    /// <summary>
    /// O primeiro quadro lido cru: <see cref="Hello"/> é a mensagem (nulo se não for de controle ou
    /// não ler), <see cref="Bytes"/> tudo o que já foi lido, <see cref="Leftover"/> o que veio depois
    /// do primeiro quadro.
    /// </summary>
    public sealed record FirstFrame(Envelope? Hello, ReadOnlyMemory<byte> Bytes, ReadOnlyMemory<byte> Leftover);

    private readonly Stream _fluxo;
    private readonly ReadOnlyMemory<byte> _repetidos;
    private readonly SemaphoreSlim _escrita = new(1, 1);
    private readonly CancellationTokenSource _fechar = new();
    private int _fechado;

    public ControlChannel(Stream fluxo, ReadOnlyMemory<byte> repetidos = default)
    {
        _fluxo = fluxo;
        _repetidos = repetidos;
    }

    public event Action<Envelope>? MessageReceived;
    public event Action<byte[]>? BulkReceived;
    public event Action<Exception>? Closed;

    /// <summary>
    /// Lê só o primeiro quadro, sem consumir nada além do que chegou junto: o resto segue em
    /// <see cref="FirstFrame.Leftover"/>, porque quem vem depois pode falar outro protocolo.
    /// </summary>
    public static async Task<FirstFrame> ReadFirstFrameAsync(Stream fluxo, CancellationToken ct)
    {
        var lidos = new MemoryStream();
        var pedaco = new byte[16 * 1024];
        var total = -1;
        while (total < 0 || lidos.Length < total)
        {
            var n = await fluxo.ReadAsync(pedaco, ct);
            if (n == 0) throw new EndOfStreamException("conexão fechada antes do primeiro quadro");
            lidos.Write(pedaco, 0, n);
            if (total < 0 && lidos.Length >= Framing.HeaderSize)
            {
                var tamanho = BinaryPrimitives.ReadUInt32BigEndian(lidos.GetBuffer().AsSpan(0, 4));
                if (tamanho > Framing.MaxPayload)
                    throw new FramingException($"frame anuncia {tamanho} bytes, acima do máximo de {Framing.MaxPayload}");
                total = Framing.HeaderSize + (int)tamanho;
            }
        }
        var bytes = lidos.ToArray();
        Envelope? hello = null;
        if (bytes[4] == (byte)FrameType.Control)
        {
            try
            {
                hello = Envelope.Parse(bytes.AsSpan(Framing.HeaderSize, total - Framing.HeaderSize));
            }
            catch (Exception ex) when (ex is JsonException or FramingException)
            {
            }
        }
        return new FirstFrame(hello, bytes, bytes.AsMemory(total));
    }

    /// <summary>Lê até o fluxo acabar ou falhar; termina com <see cref="Closed"/>.</summary>
    public async Task RunAsync(CancellationToken ct)
    {
        using var ambos = CancellationTokenSource.CreateLinkedTokenSource(ct, _fechar.Token);
        var decodificador = new FrameDecoder();
        var pedaco = new byte[64 * 1024];
        Exception fim;
        try
        {
            if (!_repetidos.IsEmpty)
                await EntregarAsync(decodificador.Push(_repetidos.Span), ambos.Token);
            while (true)
            {
                var n = await _fluxo.ReadAsync(pedaco, ambos.Token);
                if (n == 0)
                {
                    fim = new EndOfStreamException("o outro lado fechou a conexão");
                    break;
                }
                await EntregarAsync(decodificador.Push(pedaco.AsSpan(0, n)), ambos.Token);
            }
        }
        catch (Exception ex)
        {
            fim = ex;
        }
        Encerrar(fim);
    }

    private async Task EntregarAsync(IReadOnlyList<Frame> quadros, CancellationToken ct)
    {
        foreach (var quadro in quadros)
        {
            switch (quadro.Type)
            {
                case FrameType.Control:
                    Envelope envelope;
                    try
                    {
                        envelope = Envelope.Parse(quadro.Payload);
                    }
                    catch (Exception ex) when (ex is JsonException or FramingException { Fatal: false })
                    {
                        continue; // uma mensagem ilegível é descartada; o canal segue
                    }
                    MessageReceived?.Invoke(envelope);
                    break;
                case FrameType.Bulk:
                    BulkReceived?.Invoke(quadro.Payload);
                    break;
                case FrameType.Ping:
                    await EscreverAsync(Framing.Encode(FrameType.Pong, quadro.Payload), ct);
                    break;
            }
        }
    }

    public Task SendAsync(Envelope envelope, CancellationToken ct) =>
        EscreverAsync(Framing.Encode(FrameType.Control, envelope.ToBytes()), ct);

    public Task SendBulkAsync(byte[] payload, CancellationToken ct) =>
        EscreverAsync(Framing.Encode(FrameType.Bulk, payload), ct);

    private async Task EscreverAsync(byte[] quadro, CancellationToken ct)
    {
        await _escrita.WaitAsync(ct);
        try
        {
            await _fluxo.WriteAsync(quadro, ct);
            await _fluxo.FlushAsync(ct);
        }
        finally
        {
            _escrita.Release();
        }
    }

    /// <summary>Fecha o canal: a leitura para e <see cref="Closed"/> avisa.</summary>
    public void Close() => Encerrar(new IOException("canal fechado"));

    private void Encerrar(Exception motivo)
    {
        if (Interlocked.Exchange(ref _fechado, 1) != 0) return;
        _fechar.Cancel();
        _fluxo.Dispose();
        Closed?.Invoke(motivo);
    }

    public void Dispose() => Close();
}
