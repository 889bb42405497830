using Obvevo.Core.Screen.Protocol;

namespace Obvevo.Screen.Sessao;

/// <summary>
/// O canal de tela sobre o fluxo TLS já aberto: um leitor que tira os quadros do fio com o
/// <see cref="ScreenFrameDecoder"/> e um escritor que esvazia a fila, um quadro
/// (<see cref="ScreenWire.Encode(byte, ReadOnlySpan{byte})"/>) por vez.
/// </summary>
public sealed class CanalDeStream : ICanalDeTela
{
    private readonly Stream _fluxo;
    private readonly ReadOnlyMemory<byte> _sobra;
    private readonly TimeProvider _tempo;
    private readonly Action<string> _registro;

    private readonly Lock _trava = new();
    private readonly LinkedList<(byte Tipo, byte[] Quadro, Action<long>? Saiu)> _fila = new();
    // One release per queued message, plus one from Fechar to wake the writer for the end.
    private readonly SemaphoreSlim _temAlgo = new(0);
    private readonly CancellationTokenSource _parar = new();
    private readonly TaskCompletionSource _escritaAcabou = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private bool _fechando;
    private int _fluxoFechado;
    private long _ultimaLeitura;
    private long _emTransito;

    public CanalDeStream(Stream tls, ReadOnlyMemory<byte> leftover, TimeProvider tempo, Action<string> registro)
    {
        _fluxo = tls;
        _sobra = leftover;
        _tempo = tempo;
        _registro = registro;
        // Counted from the opening, so the traffic check does not end the session before the
        // first read.
        _ultimaLeitura = tempo.Ns();
    }

    public long UltimaLeitura => Interlocked.Read(ref _ultimaLeitura);

    public long EmTransito => Interlocked.Read(ref _emTransito);

    /// <summary>Completa quando o escritor parou: a fila saiu, ou o prazo do fechamento venceu.</summary>
    public Task EscritaAcabou => _escritaAcabou.Task;

    public void Iniciar(Action<ScreenWireItem, long> receber, Action<FimDoCanal> terminou)
    {
        _ = Task.Run(() => LerAsync(receber, terminou));
        _ = Task.Run(EscreverAsync);
    }

    public void Enviar(byte tipo, byte[] payload, bool guardaBackpressure = false, Action<long>? onSent = null)
    {
        var quadro = ScreenWire.Encode(tipo, payload);
        using (_trava.EnterScope())
        {
            // Once closing, nothing new is queued.
            if (_fechando) return;
            if (guardaBackpressure) _fila.AddFirst((tipo, quadro, onSent));
            else _fila.AddLast((tipo, quadro, onSent));
            Interlocked.Add(ref _emTransito, quadro.Length);
        }
        _temAlgo.Release();
    }

    public void Fechar(TimeSpan prazo)
    {
        using (_trava.EnterScope())
        {
            if (_fechando) return;
            _fechando = true;
        }
        _temAlgo.Release();
        // A zero deadline drops what is still queued; otherwise the writer gets until the deadline.
        if (prazo <= TimeSpan.Zero) _parar.Cancel();
        else _ = Task.Delay(prazo, _tempo).ContinueWith(_ => _parar.Cancel(), TaskScheduler.Default);
    }

    private async Task LerAsync(Action<ScreenWireItem, long> receber, Action<FimDoCanal> terminou)
    {
        var decodificador = new ScreenFrameDecoder();
        var buffer = new byte[64 * 1024];
        FimDoCanal fim;
        try
        {
            // The bytes read past the channel opening come first.
            if (!_sobra.IsEmpty)
                Entregar(decodificador.Push(_sobra.Span), _tempo.Ns(), receber);
            while (true)
            {
                var lidos = await _fluxo.ReadAsync(buffer, _parar.Token).ConfigureAwait(false);
                if (lidos == 0) { fim = new FimDoCanal.Eof(); break; }
                var tLido = _tempo.Ns();
                Interlocked.Exchange(ref _ultimaLeitura, tLido);
                Entregar(decodificador.Push(buffer.AsSpan(0, lidos)), tLido, receber);
            }
        }
        catch (ScreenFramingException e) { fim = new FimDoCanal.Protocolo(e.Message); }
        catch (Exception e) { fim = new FimDoCanal.Erro(e.Message); }
        bool fechando;
        using (_trava.EnterScope()) fechando = _fechando;
        // A channel this side is closing does not report its own end.
        if (!fechando) terminou(fim);
    }

    private static void Entregar(IReadOnlyList<ScreenWireItem> itens, long tLido, Action<ScreenWireItem, long> receber)
    {
        foreach (var item in itens) receber(item, tLido);
    }

    private async Task EscreverAsync()
    {
        var ct = _parar.Token;
        try
        {
            while (true)
            {
                await _temAlgo.WaitAsync(ct).ConfigureAwait(false);
                (byte Tipo, byte[] Quadro, Action<long>? Saiu) proximo;
                using (_trava.EnterScope())
                {
                    if (_fila.First is not { } primeiro)
                    {
                        if (_fechando) break;
                        continue;
                    }
                    proximo = primeiro.Value;
                    _fila.RemoveFirst();
                }
                await _fluxo.WriteAsync(proximo.Quadro, ct).ConfigureAwait(false);
                await _fluxo.FlushAsync(ct).ConfigureAwait(false);
                Interlocked.Add(ref _emTransito, -proximo.Quadro.Length);
                proximo.Saiu?.Invoke(_tempo.Ns());
                // Nothing goes out after the BYE: the frames still queued behind it are dropped.
                if (proximo.Tipo == ScreenFrameType.Bye) break;
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception e) { _registro("canal: a escrita falhou: " + e.Message); }
        finally
        {
            // Closing the stream also wakes the reader, which then ends.
            if (Interlocked.Exchange(ref _fluxoFechado, 1) == 0) _fluxo.Dispose();
            _escritaAcabou.TrySetResult();
        }
    }
}
