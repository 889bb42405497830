/*
 * Runs one timed capture through the video engine and returns what it produced. It first creates
 * the output folder and file, then builds the engine from the probe options. Event handlers append
 * every encoded unit to the file and update shared counters. A capture timer, an optional IDR
 * request and optional caller work then run concurrently. When they finish, it logs a summary and
 * returns a snapshot of the counters. The counters, lists and parsed SPS are shared with the
 * handlers and only touched under `trava`. The engine is disposed whether the method returns or
 * throws.
 */
using System.Globalization;
using Obvevo.Core.Screen.Api;

namespace Obvevo.Screen.Video.Sondas;

/// <summary>
/// Sonda do caminho de vídeo: usa o MotorDeVideo e grava os quadros como
/// um fluxo bruto Annex-B em <c>Arquivo</c>. A configuração do codificador
/// é gravada antes de cada quadro-chave que a traz. A sonda registra as
/// estatísticas da fonte, dos quadros, das chaves e dos refrescos, e pede
/// um IDR em <c>IdrEm</c> segundos quando configurado.
/// </summary>
public static class SondaDeVideo
{
    public static async Task<ResultadoDaSonda> CodificarAsync(
        OpcoesDaSonda op, Action<string> registro, CancellationToken ct,
        Func<MotorDeVideo, CancellationToken, Task>? durante = null)
    {
        // GetFullPath makes sure a bare file name still yields its folder, so the directory exists
        // before File.Create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(op.Arquivo))!);
        await using var arquivo = File.Create(op.Arquivo);

        var trava = new object();
        int quadros = 0, keys = 0, refrescos = 0;
        long bytes = 0;
        List<int> keysEm = new();
        List<(double T, FrameSourceEvent E)> eventos = new();
        AnaliseSps? sps = null;
        bool falhou = false;
        // Start time in nanoseconds. Elapsed seconds are (now - t0) / 1e9, so 2,500,000,000 ns
        // becomes 2.5.
        long t0 = Relogio.AgoraNs();

        var motor = await MotorDeVideo.CriarAsync(
            new OpcoesDeVideo(op.GdiName, op.Largura, op.Altura, op.Fps, op.TaxaKbps,
                op.PreferirHardware, op.ForcarCpu, op.RegraDeQueda),
            registro, ct).ConfigureAwait(false);

        try
        {
            registro(string.Create(CultureInfo.InvariantCulture,
                $"sonda saida={motor.GdiName} fonte={motor.TamanhoDaFonte.Item1}x{motor.TamanhoDaFonte.Item2} " +
                $"fluxo={op.Largura}x{op.Altura} " +
                $"conteudo=({motor.Conteudo.X},{motor.Conteudo.Y},{motor.Conteudo.Width}x{motor.Conteudo.Height}) " +
                $"conversao={motor.Conversao} " +
                $"codificador=\"{motor.Codificador.Name}\" hardware={motor.Codificador.IsHardware}"));

            motor.Estatistica += registro;
            motor.ConteudoMudou += c => registro($"sonda conteudo mudou ({c.X},{c.Y},{c.Width}x{c.Height})");
            motor.Failed += t => { falhou = true; registro("sonda codificador falhou " + t); };
            motor.StateChanged += e =>
            {
                var t = (Relogio.AgoraNs() - t0) / 1e9;
                lock (trava) eventos.Add((t, e));
                registro($"sonda evento={e} t={t.ToString("0.000", CultureInfo.InvariantCulture)}");
                if (e == FrameSourceEvent.Failed) falhou = true;
            };
            motor.Encoded += au =>
            {
                lock (trava)
                {
                    // Config is written only when a key unit carries it, and just before that
                    // unit's data, so the file can be decoded starting from that key frame.
                    if (au.Key && au.CodecConfig is not null)
                    {
                        arquivo.Write(au.CodecConfig);
                        bytes += au.CodecConfig.Length;
                        // NAL type 7 is the H.264 sequence parameter set. Only the first SPS in
                        // the config is analysed, and a later config replaces the earlier result.
                        var sc = AnnexB.Dividir(au.CodecConfig).FirstOrDefault(n => AnnexB.TipoNal(n, false) == 7);
                        if (sc is not null) sps = CorrecaoSps.Analisar(sc);
                    }
                    arquivo.Write(au.AnnexB);
                    bytes += au.AnnexB.Length;
                    // The key frame's index is recorded before `quadros` is incremented, so it is
                    // zero-based. If the first frame is a key, 0 is recorded.
                    if (au.Key) { keys++; keysEm.Add(quadros); }
                    if (au.Refresh) refrescos++;
                    quadros++;
                }
            };

            // O prazo da captura, o pedido de IDR e o trabalho extra do
            // chamador correm juntos sobre o codificador ja produzindo quadros.
            var trabalhos = new List<Task> { Task.Delay(TimeSpan.FromSeconds(op.Segundos), ct) };

            // A negative IdrEm disables the request, and 0 asks for an IDR almost immediately.
            if (op.IdrEm >= 0)
                trabalhos.Add(Task.Run(async () =>
                {
                    await Task.Delay(TimeSpan.FromSeconds(op.IdrEm), ct).ConfigureAwait(false);
                    // The frame count is read under the lock, so the log shows a consistent value
                    // while Encoded may be updating it.
                    int q; lock (trava) q = quadros;
                    registro($"sonda idr pedido quadro={q}");
                    motor.PedirIdr();
                }, ct));

            if (durante is not null)
                trabalhos.Add(durante(motor, ct));

            // Cancellation is swallowed so the summary is still logged and a result returned. Any
            // other exception from the caller's work propagates, and disposal still happens.
            try { await Task.WhenAll(trabalhos).ConfigureAwait(false); }
            catch (OperationCanceledException) { /* a captura foi cancelada */ }

            string relatorio = motor.Resumo();
            registro(relatorio);
            var total = (Relogio.AgoraNs() - t0) / 1e9;
            lock (trava)
            {
                registro(string.Create(CultureInfo.InvariantCulture,
                         $"sonda fim quadros={quadros} keys={keys} keys_em=[{string.Join(",", keysEm)}] " +
                         $"refrescos={refrescos} bytes={bytes} " +
                         $"sps_reorder={sps?.Reorder} sps_dpb={sps?.Dpb} sps_cor709={sps?.Cor709} " +
                         $"falhou={falhou} arquivo={op.Arquivo}"));
                // The lists are copied inside the lock, so the result does not share them with
                // handlers that stay subscribed until disposal.
                return new ResultadoDaSonda(quadros, keys, refrescos, bytes, total,
                    keysEm.ToList(), eventos.ToList(), sps, falhou, relatorio);
            }
        }
        finally
        {
            if (motor is not null) await motor.DisposeAsync().ConfigureAwait(false);
        }
    }
}
