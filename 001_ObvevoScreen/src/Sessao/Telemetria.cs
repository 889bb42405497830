/*
 * Collects per-frame timing and drop counts for a screen-streaming session and turns them into a
 * once-per-second log line and an end-of-session summary. RegistrarCodificado stores each encoded
 * frame by id. RegistrarEscrito marks it sent. ReceberStats closes it when the device's stats
 * arrive, converting device timestamps to local time with the remote clock offset. ReceberStats
 * adds each frame's stage latencies to two sets of lists: one is swapped out by FecharSegundo
 * every second, and the other accumulates for Resumo, skipping frames captured in the first 2 s.
 * All mutable state is read and written under a single lock.
 */
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using Obvevo.Core.Screen.Api;
using Obvevo.Core.Screen.Protocol;

namespace Obvevo.Screen.Sessao;

/// <summary>Telemetria da sessão: registro por quadro, linha a cada segundo e resumo no fim.</summary>
public sealed class Telemetria : IDisposable
{
    private readonly ArquivoCsv? _csv;
    private readonly TimeProvider _tempo;
    private readonly Lock _trava = new();

    // Registro de cada quadro codificado, à espera das stats do aparelho. A chave é o FrameId, que as stats devolvem.
    private readonly Dictionary<uint, Registro> _registros = new();
    /// <summary>
    /// Counters of the current one-second window, reset to default by IniciarSegundos and
    /// FecharSegundo.
    /// </summary>
    private Contadores _seg;
    private Estagios _segEstagios = new();

    // Fps de renderização de cada segundo a partir do terceiro, para o percentil 5 do resumo.
    private readonly List<double> _fpsRenPorSegundo = [];
    /// <summary>
    /// Start of the current window in ns; per-second rates divide by the time elapsed since it.
    /// </summary>
    private long _tUltimaLinha;
    /// <summary>
    /// Number of closed windows; windows 1 and 2 do not feed the p05 list.
    /// </summary>
    private int _segundos;

    /// <summary>Captura do primeiro quadro da sessão; os 2 s seguintes ficam fora do resumo.</summary>
    private long? _tCapPrimeiro;
    /// <summary>
    /// Summary counters: only frames captured at least 2 s after the first capture are added,
    /// except source drops, which have no capture time.
    /// </summary>
    private Contadores _res;
    private readonly Estagios _resEstagios = new();
    private readonly List<double> _toque = [];
    /// <summary>
    /// Running totals for the whole session, with no warm-up exclusion.
    /// </summary>
    private TotaisDaSessao _totais;

    public Telemetria(int fps, RelogioRemoto relogio, TimeProvider tempo, ArquivoCsv? csv = null)
    {
        Fps = fps;
        Relogio = relogio;
        _tempo = tempo;
        _csv = csv;
        // The window starts at construction, so the first FecharSegundo measures from here unless
        // IniciarSegundos runs first.
        _tUltimaLinha = tempo.Ns();
    }

    public int Fps { get; }
    public RelogioRemoto Relogio { get; }

    /// <summary>Totais da sessão até o momento.</summary>
    public TotaisDaSessao Totais
    {
        get { lock (_trava) return _totais; }
    }

    /// <summary>
    /// False until a frame is registered. Example: with the first capture at 1_000_000_000 ns, a
    /// frame captured at 2_900_000_000 is excluded and one at 3_000_000_000 counts.
    /// </summary>
    private bool ContaNoResumo(long tCap) => _tCapPrimeiro is { } t && tCap >= t + 2_000_000_000L;

    /// <summary>Registra um quadro codificado, antes do envio.</summary>
    public void RegistrarCodificado(uint frameId, long tCap, long tCod, int bytes, ushort flags)
    {
        lock (_trava)
        {
            // Only the first registered capture time sets the warm-up start.
            _tCapPrimeiro ??= tCap;
            // Registering an id that is still pending replaces its record.
            _registros[frameId] = new Registro { TCap = tCap, TCod = tCod, Bytes = bytes, Flags = flags };
        }
    }

    /// <summary>Quadro codificado entregue para envio: conta enviados, bytes e IDR.</summary>
    public void RegistrarEscrito(uint frameId, long tEnv)
    {
        lock (_trava)
        {
            // Ids with no record (never registered, already closed or removed as stale) are
            // ignored.
            if (!_registros.TryGetValue(frameId, out var r)) return;
            r.TEnv = tEnv;
            // Registro is a struct, so the modified copy has to be stored back.
            _registros[frameId] = r;
            var idr = (r.Flags & ScreenFrameFlag.Key) != 0;
            // Each sent frame adds its payload size plus 32 to Bytes, which FecharSegundo converts
            // to Mbps.
            _seg.Env++; _seg.Bytes += 32 + r.Bytes; if (idr) _seg.Idr++;
            _totais = _totais with { QuadrosEnviados = _totais.QuadrosEnviados + 1 }; if (idr) _totais = _totais with { Idr = _totais.Idr + 1 };
            if (ContaNoResumo(r.TCap)) { _res.Env++; if (idr) _res.Idr++; }
        }
    }

    /// <summary>Conta um quadro descartado no codificador.</summary>
    public void ContarDescCodificador(long tCap)
    {
        lock (_trava) { _seg.DescCod++; _totais = _totais with { DescCodificador = _totais.DescCodificador + 1 }; if (ContaNoResumo(tCap)) _res.DescCod++; }
    }

    /// <summary>Conta um quadro descartado na rede.</summary>
    public void ContarDescRede(long tCap)
    {
        lock (_trava) { _seg.DescRede++; _totais = _totais with { DescRede = _totais.DescRede + 1 }; if (ContaNoResumo(tCap)) _res.DescRede++; }
    }

    /// <summary>Conta um quadro descartado na fonte, antes do codificador.</summary>
    public void ContarDescFonte()
    {
        // With no capture time to test, source drops enter the summary even during warm-up.
        lock (_trava) { _seg.DescFonte++; _res.DescFonte++; _totais = _totais with { DescFonte = _totais.DescFonte + 1 }; }
    }

    /// <summary>Latência de um toque, em ms; guarda as 20 000 mais recentes.</summary>
    public void RegistrarToque(double ms)
    {
        // Once more than 20 000 are held, the oldest are removed from the front.
        lock (_trava) { _toque.Add(ms); if (_toque.Count > 20_000) _toque.RemoveRange(0, _toque.Count - 20_000); }
    }

    /// <summary>Quadros já enviados ainda sem stats do aparelho.</summary>
    public int SemRetorno() { lock (_trava) return _registros.Values.Count(r => r.TEnv != 0); }

    /// <summary>Stats do aparelho para um quadro: fecha os estágios dele e devolve se foi renderizado.</summary>
    public bool ReceberStats(ScreenFrameStats s)
    {
        static string Ms(double? v) => v is { } x ? Tempo.F2(x) : "";

        // Read once, outside the lock; while it is null, stages that compare device and local
        // times stay null.
        var sincronia = Relogio.Atual;
        string? linha = null;
        bool ren;
        lock (_trava)
        {
            // The record is removed here, so repeated stats for the same id return false.
            if (!_registros.Remove(s.FrameId, out var r)) return false;

            ren = s.Status == ScreenFrameStatsStatus.Rendered;

            // Os tempos do aparelho passam para o relógio local pelo offset do relógio remoto.
            var contaNoResumo = ContaNoResumo(r.TCap);
            var capCod = Tempo.MsDeNs(r.TCod - r.TCap);
            double? codRec = null, recDec = null, decRen = null, total = null;
            // A zero device timestamp means that stage was not reported. Example: TRec
            // 5_010_000_000, offset 5_000_000_000 and TCod 3_000_000 give codRec = 7 ms.
            if (s.TRec != 0 && sincronia is { } n) codRec = Tempo.MsDeNs(s.TRec - n.Offset - r.TCod);
            if (s.TDec != 0 && s.TRec != 0) recDec = Tempo.MsDeNs(s.TDec - s.TRec);
            if (s.TRen != 0 && s.TDec != 0) decRen = Tempo.MsDeNs(s.TRen - s.TDec);
            if (s.TRen != 0 && sincronia is { } n2) total = Tempo.MsDeNs(s.TRen - n2.Offset - r.TCap);

            // Latencies are kept only for rendered frames; any other status counts as a client
            // drop.
            if (ren)
            {
                _seg.Ren++; _totais = _totais with { Renderizados = _totais.Renderizados + 1 };
                if (contaNoResumo)
                {
                    _res.Ren++;
                }

                Somar(_segEstagios, capCod, codRec, recDec, decRen, total);
                if (contaNoResumo)
                {
                    Somar(_resEstagios, capCod, codRec, recDec, decRen, total);
                }
            }
            else { _seg.DescCli++; _totais = _totais with { DescCliente = _totais.DescCliente + 1 }; if (contaNoResumo) _res.DescCli++; }

            // The line is built inside the lock but written after it is released, so file output
            // does not hold up the other methods.
            if (_csv is not null)
                linha = string.Join(',',
                    s.FrameId, r.Flags, r.Bytes, s.Status, r.TCap, r.TCod, r.TEnv, s.TRec, s.TFila, s.TDec, s.TRen,
                    sincronia?.Offset.ToString(CultureInfo.InvariantCulture) ?? "",
                    sincronia?.RttNs.ToString(CultureInfo.InvariantCulture) ?? "", Ms(capCod), Ms(codRec), Ms(recDec),
                    Ms(decRen), Ms(total));
        }

        if (linha is not null) _csv!.Escrever(linha);
        return ren;
    }

    /// <summary>
    /// Null stages are skipped, so the lists can differ in length.
    /// </summary>
    private static void Somar(Estagios e, double capCod, double? codRec, double? recDec, double? decRen, double? total)
    {
        e.CapCod.Add(capCod);
        if (codRec is { } a) e.CodRec.Add(a);
        if (recDec is { } b) e.RecDec.Add(b);
        if (decRen is { } c) e.DecRen.Add(c);
        if (total is { } q) e.Total.Add(q);
    }

    /// <summary>Reabre a janela de um segundo, zerando os contadores dela.</summary>
    public void IniciarSegundos()
    {
        // Also discards stage latencies gathered before the call.
        lock (_trava) { _tUltimaLinha = _tempo.Ns(); _seg = default; _segEstagios = new(); }
    }

    /// <summary>Encerra o segundo corrente e devolve a linha do log (fps_env, fps_ren, mbps, contadores, sem_retorno, rtt_ms, cap_cod, cod_rec, total).</summary>
    public string FecharSegundo()
    {
        var agora = _tempo.Ns();
        var sincronia = Relogio.Atual;
        // SemRetorno takes the lock by itself, so it is called before this method's lock block.
        var semRetorno = SemRetorno();
        lock (_trava)
        {
            // Elapsed seconds, floored at 1 ms so a rate never divides by zero. Example: 0.5 s
            // with 30 rendered frames gives fps_ren=60.0.
            var dt = Math.Max(0.001, (agora - _tUltimaLinha) / 1_000_000_000.0);
            _tUltimaLinha = agora;
            // The window's counters and lists are swapped for fresh ones, so stats arriving
            // afterwards land in the next window.
            var seg = _seg; var est = _segEstagios; _seg = default; _segEstagios = new Estagios();
            _segundos++;
            var fpsRen = seg.Ren / dt;
            // Windows 1 and 2 are left out of the rendered-fps list used for p05.
            if (_segundos >= 3) _fpsRenPorSegundo.Add(fpsRen);

            // Registros sem stats há mais de 5 s são abandonados.
            foreach (var fid in _registros.Where(p => agora - Math.Max(p.Value.TEnv, p.Value.TCod) > 5_000_000_000L).Select(p => p.Key).ToList())
                _registros.Remove(fid);

            return $"stats t={_segundos} " +
                   $"fps_env={Tempo.F1(seg.Env / dt)} fps_ren={Tempo.F1(fpsRen)} mbps={Tempo.F1(seg.Bytes * 8.0 / 1e6 / dt)} " +
                   $"idr={seg.Idr} desc_cod={seg.DescCod} desc_rede={seg.DescRede} desc_cli={seg.DescCli} desc_fonte={seg.DescFonte} " +
                   $"sem_retorno={semRetorno} " +
                   $"rtt_ms={(sincronia is { } nv ? Tempo.F2(Tempo.MsDeNs(nv.RttNs)) : "-")} cap_cod={Pp(est.CapCod)} " +
                   $"cod_rec={Pp(est.CodRec)} total={Pp(est.Total)}";
        }
    }

    /// <summary>
    /// Median and p95 of the values as "p50/p95" with one decimal, or "-/-" when the window has
    /// none.
    /// </summary>
    private static string Pp(List<double> v) { var s = v.OrderBy(x => x).ToList(); return Tempo.Percentil(s, .5) is { } p50 && Tempo.Percentil(s, .95) is { } p95 ? $"{Tempo.F1(p50)}/{Tempo.F1(p95)}" : "-/-"; }


    /// <summary>
    /// Same percentiles as a ScreenStage; an empty list yields 0 and 0.
    /// </summary>
    private static ScreenStage Estagio(List<double> v) { var s = v.OrderBy(x => x).ToList(); return new(Tempo.Percentil(s, .5) ?? 0, Tempo.Percentil(s, .95) ?? 0); }

    /// <summary>Resumo de fim de sessão; <paramref name="motivo"/> é o motivo do encerramento.</summary>
    public ScreenSessionSummary Resumo(ScreenSessionInfo info, int largura, int altura, double duracaoS,
        string? encoder, bool hardware, string motivo)
    {
        var sincronia = Relogio.Atual;
        lock (_trava)
        {
            var r = _res; var e = _resEstagios;
            // Client drops add to the numerator but not to the denominator. Example: Env 98,
            // DescCod 1, DescRede 1 and DescCli 2 give tot 100 and dropPct 4.
            var tot = r.Env + r.DescCod + r.DescRede;
            var dropPct = tot > 0 ? (r.DescCod + r.DescRede + r.DescCli) / (double)tot * 100 : 0;
            // p05 of rendered fps is 0 until a third window closes; touch latency is null when
            // none was recorded.
            return new ScreenSessionSummary(info, largura, altura, Fps, duracaoS,
                Estagio(e.CapCod), Estagio(e.CodRec), Estagio(e.RecDec), Estagio(e.DecRen), Estagio(e.Total),
                _toque.Count > 0 ? Estagio(_toque) : null, dropPct,
                Tempo.Percentil(_fpsRenPorSegundo.OrderBy(x => x).ToList(), .05) ?? 0,
                sincronia is { } nv ? Tempo.MsDeNs(nv.RttNs) : 0, encoder, hardware, motivo);
        }
    }

    /// <summary>
    /// Stage latency lists in ms, one per stage.
    /// </summary>
    private sealed class Estagios
    {
        public readonly List<double> CapCod = [], CodRec = [], RecDec = [], DecRen = [], Total = [];
    }

    /// <summary>
    /// Frame and byte counters for one window or for the summary; default zeroes all of them.
    /// </summary>
    private struct Contadores { public int Env, Bytes, Ren, Idr, DescCod, DescRede, DescCli, DescFonte; }

    /// <summary>
    /// Pending frame: local capture, encode and send times in ns, payload size and flags; TEnv
    /// stays 0 until sent.
    /// </summary>
    private struct Registro { public long TCap, TCod, TEnv; public int Bytes; public ushort Flags; }

    /// <summary>
    /// Disposes the CSV writer when one was given.
    /// </summary>
    public void Dispose() => _csv?.Dispose();

    /// <summary>
    /// Two-decimal ms text, or an empty string for null.
    /// </summary>
    internal static string MsOuVazio(double? v) => v is { } x ? Tempo.F2(x) : "";
}

/// <summary>Linha do stdout com o resumo da sessão.</summary>
public static class LinhaDoResumo
{
    /// <summary>
    /// Any transport other than USB prints as wifi; rss_mb is the process working set at call time
    /// divided by 10^6.
    /// </summary>
    public static string De(ScreenSessionSummary r)
    {
        var t = r.Info.Transport == ScreenTransportKind.Usb ? "usb" : "wifi";
        var rss = Process.GetCurrentProcess().WorkingSet64 / 1e6;
        return $"resumo transporte={t} modo={ScreenWireNames.Of(r.Info.Mode)} tamanho={r.Width}x{r.Height} " +
               $"fps={r.Fps} duracao_s={Tempo.F1(r.DurationSeconds)} cap_cod={Faixa(r.CaptureToEncoded)} " +
               $"cod_rec={Faixa(r.EncodedToReceived)} rec_dec={Faixa(r.ReceivedToDecoded)} dec_ren={Faixa(r.DecodedToRendered)} " +
               $"total={Faixa(r.Total)} toque={(r.TouchLatency is { } tq ? Faixa(tq) : "-")} desc_pct={Tempo.F2(r.DroppedPercent)} " +
               $"fps_ren_p05={Tempo.F1(r.RenderedFpsP05)} rtt_ms={Tempo.F2(r.RttMs)} rss_mb={Tempo.F1(rss)} " +
               $"codificador=\"{r.EncoderName}\" hw={(r.HardwareEncoder ? 1 : 0)} fim={r.EndReason}";
    }

    /// <summary>
    /// Stage as "p50/p95" in ms with one decimal.
    /// </summary>
    internal static string Faixa(ScreenStage st) => $"{Tempo.F1(st.P50Ms)}/{Tempo.F1(st.P95Ms)}";
}

/// <summary>Conversões de tempo das métricas.</summary>
internal static class Tempo
{
    /// <summary>
    /// The product timestamp × 10^9 is computed in Int128 so it cannot overflow a long before the
    /// division by the frequency.
    /// </summary>
    public static long Ns(this TimeProvider relogio) => (long)((System.Int128)relogio.GetTimestamp() * 1_000_000_000 / relogio.TimestampFrequency);

    public static double MsDeNs(long ns) => ns / 1e6;

    /// <summary>
    /// One TimeSpan tick is 100 ns.
    /// </summary>
    public static long NsDe(TimeSpan d) => d.Ticks * 100L;

    /// <summary>
    /// Nearest-rank percentile of a list already sorted ascending; null when empty. Example with 10
    /// values: p 0.5 gives index ceil(5)-1 = 4, p 0.95 gives ceil(9.5)-1 = 9 (the largest), and p
    /// 0.05 gives 0.
    /// </summary>
    public static double? Percentil(IReadOnlyList<double> ordenada, double p)
    {
        if (ordenada.Count == 0) return null;
        var i = (int)Math.Ceiling(p * ordenada.Count) - 1;
        return ordenada[Math.Clamp(i, 0, ordenada.Count - 1)];
    }

    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator in log and CSV output.
    /// </summary>
    public static string F1(double v) => v.ToString("0.0", CultureInfo.InvariantCulture);

    public static string F2(double v) => v.ToString("0.00", CultureInfo.InvariantCulture);
}
