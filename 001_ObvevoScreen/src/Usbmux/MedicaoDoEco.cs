/*
 * Measures an echo tunnel in two phases. First, each ping writes a 64-byte pattern, flushes, reads
 * exactly 64 bytes back, records the round trip and checks the copy. Then a background task
 * streams `bytes` pattern bytes while the caller reads and compares them chunk by chunk. Both
 * phases build their buffers with Padrao from an absolute position, so the reader regenerates the
 * expected data instead of sharing the writer's buffer.
 */
using System.Diagnostics;

namespace Obvevo.Screen.Usbmux;

// a medição do eco sobre um cano já aberto: recebe o túnel e devolve o número
public sealed record ResultadoDoEco(int Pings, double RttP50Ms, double RttP95Ms, long Bytes, double Segundos)
{
    /// <summary>
    /// Uses decimal megabytes: 50,000,000 bytes over 2 s give 25. A zero duration gives 0 rather
    /// than dividing by zero.
    /// </summary>
    public double MegabytesPorSegundo => Segundos > 0 ? Bytes / 1_000_000.0 / Segundos : 0;
}

public static class MedicaoDoEco
{
    public const int TamanhoDoPing = 64;
    private const int Pedaco = 64 * 1024;

    public static async Task<ResultadoDoEco> MedirAsync(Stream tunel, long bytes, int pings, CancellationToken ct)
    {
        var rtts = new List<double>(Math.Max(0, pings));
        byte[] ida = new byte[TamanhoDoPing], volta = new byte[TamanhoDoPing];
        for (var i = 0; i < pings; i++)
        {
            // Start positions -1, -2, ... give each ping its own starting point, below the
            // 0-and-up range the bulk phase uses.
            Padrao(ida, -1 - i);
            var t0 = Stopwatch.GetTimestamp();
            await tunel.WriteAsync(ida, ct).ConfigureAwait(false);
            await tunel.FlushAsync(ct).ConfigureAwait(false);
            await tunel.ReadExactlyAsync(volta, ct).ConfigureAwait(false);
            rtts.Add(Stopwatch.GetElapsedTime(t0).TotalMilliseconds);

            if (!ida.AsSpan().SequenceEqual(volta))
                throw new IOException($"o eco devolveu outro conteúdo no ping {i + 1}");
        }

        // a escrita anda em paralelo com a leitura
        var relogio = Stopwatch.StartNew();
        var escrita = Task.Run(async () =>
        {
            var b = new byte[Pedaco];
            long feito = 0;
            while (feito < bytes)
            {
                var n = (int)Math.Min(Pedaco, bytes - feito);
                Padrao(b.AsSpan(0, n), feito);
                await tunel.WriteAsync(b.AsMemory(0, n), ct).ConfigureAwait(false);
                feito += n;
            }
            await tunel.FlushAsync(ct).ConfigureAwait(false);
        }, ct);

        var lido = new byte[Pedaco];
        var esperado = new byte[Pedaco];
        long recebidos = 0;
        while (recebidos < bytes)
        {
            // Asks for no more than is still owed, so the read never consumes bytes beyond the
            // bulk data.
            var l = await tunel.ReadAsync(lido.AsMemory(0, (int)Math.Min(Pedaco, bytes - recebidos)), ct).ConfigureAwait(false);
            if (l == 0) throw new IOException($"o eco fechou com {recebidos} de {bytes} bytes de volta");
            // o leitor sabe em que posição está: compara pedaço a pedaço e
            // nunca guarda o stream inteiro
            Padrao(esperado.AsSpan(0, l), recebidos);
            if (!lido.AsSpan(0, l).SequenceEqual(esperado.AsSpan(0, l)))
                throw new IOException($"o eco devolveu outro byte perto do byte {recebidos}");
            recebidos += l;
        }

        // The writer is awaited only after everything has been read, which surfaces any write
        // exception; the timer covers both directions.
        await escrita.ConfigureAwait(false);
        relogio.Stop();
        rtts.Sort();
        return new(rtts.Count, Percentil(rtts, 0.50), Percentil(rtts, 0.95), recebidos, relogio.Elapsed.TotalSeconds);
    }

    internal static void Padrao(Span<byte> destino, long inicio)
    {
        for (var i = 0; i < destino.Length; i++)
        {
            var p = (ulong)inicio + (ulong)i;
            destino[i] = (byte)((p * 2654435761UL >> 13) ^ (p >> 8));
        }
    }

    private static double Percentil(List<double> ordenados, double q)
    {
        if (ordenados.Count == 0) return 0;
        // Nearest rank: with 20 sorted samples, q 0.95 gives ceil(19) - 1 = index 18 and q 0.5
        // gives index 9. The clamp keeps a tiny q at index 0.
        var posicao = (int)Math.Ceiling(q * ordenados.Count) - 1;
        return ordenados[Math.Clamp(posicao, 0, ordenados.Count - 1)];
    }
}
