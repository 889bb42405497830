/*
 * Runs a TCP server that serves one video session at a time, streams H.264 from a
 * capture-and-encode engine, and measures end-to-end latency from the client's feedback. Rodar
 * polls for connections, hands each one to a Conexao on its own thread, and refuses extra clients
 * with a BYE while that thread is alive. Every message is a 4-byte big-endian payload length, a
 * type byte and the payload. Conexao runs a writer thread that drains a queue, a reader thread
 * that dispatches by type, and a ping thread. It waits for HELLO, derives size and rate from it,
 * sends SESSION, then forwards encoder output until either side ends; state shared across threads
 * goes through _trava or Interlocked.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Obvevo.Core.Screen.Api;

namespace Obvevo.Screen.Video.Sondas;

/// <summary>
/// PoC de vídeo na máquina da repositora: TCP, câmbio bidirecional, captura online
/// pelo <see cref="MotorDeVideo"/> e codificação NVENC H.264. Atende uma sessão por vez:
/// o teste mede, e pares simultâneos viciariam as medições. <see cref="Conexao"/> é o envio e o recebimento.
/// </summary>
public static class ServidorPoc
{
    /// <summary>
    /// Segundos &lt;= 0 means no deadline; MaxLargura or MaxAltura of 0 leave that dimension
    /// unscaled; UmaVez stops accepting once the first session thread has finished.
    /// </summary>
    public sealed record Opcoes(int Porta, string? GdiName, double Segundos, int Fps = 60, int TaxaKbps = 20000,
        int MaxLargura = 0, int MaxAltura = 0, bool UmaVez = false);

    /// <summary>
    /// Type codes travel in byte 4 of every message, right after the 4-byte length.
    /// </summary>
    const byte HELLO = 0x10, SESSION = 0x11, CODEC_CONFIG = 0x12, FRAME = 0x13, FRAME_STATS = 0x14;
    /// <summary>
    /// Types not listed here take Limites' default range, and the reader's switch has no case for
    /// them, so their payload is read and dropped without ending the session.
    /// </summary>
    const byte REQUEST_IDR = 0x15, PING = 0x16, PONG = 0x17, BYE = 0x1F;

    // (mínimo, máximo). O mínimo barra payload vazio e amplificação de escrita por mensagem forjada.
    static (uint Mínimo, uint Máximo) Limites(byte t) => t switch
    {
        HELLO or SESSION => (2, 65536),
        CODEC_CONFIG => (5, 8388608),
        FRAME => (32, 8388608),
        FRAME_STATS => (40, 256),
        REQUEST_IDR => (1, 256),
        PING => (8, 256),
        PONG => (24, 256),
        BYE => (1, 1025),
        _ => (0, 8388608),
    };

    /// <summary>
    /// Blocks until the deadline, cancellation, or (with UmaVez) the end of the first session, then
    /// joins the last session thread and stops the listener.
    /// </summary>
    public static void Rodar(Opcoes op, Action<string> registro, CancellationToken ct)
    {
        var listener = new TcpListener(IPAddress.Any, op.Porta);
        listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        listener.Start();
        registro($"poc escutando 0.0.0.0:{op.Porta}");
        // fim is an absolute Relogio time in ns; for example, Segundos = 2.5 gives now +
        // 2_500_000_000.
        long fim = op.Segundos > 0 ? Relogio.AgoraNs() + (long)(op.Segundos * 1e9) : long.MaxValue;
        int contador = 0;
        Thread? atual = null;
        try
        {
            while (Relogio.AgoraNs() < fim && !ct.IsCancellationRequested)
            {
                // contador > 0 ensures a session actually ran before UmaVez ends the loop.
                if (op.UmaVez && contador > 0 && atual is { IsAlive: false }) break;
                // Polling Pending every 50 ms keeps the loop checking fim and ct, where a bare
                // AcceptTcpClient would block.
                if (!listener.Pending()) { Thread.Sleep(50); continue; }
                var cliente = listener.AcceptTcpClient();
                if (atual is { IsAlive: true })
                {
                    registro($"poc conexao recusada ocupado de={cliente.Client.RemoteEndPoint}");
                    try
                    {
                        cliente.NoDelay = true;
                        var s = cliente.GetStream();
                        // The length is 8: 1 code byte plus the 7 bytes of "ocupado" appended
                        // below.
                        var q = new List<byte>() { 0, 0, 0, 8, BYE, 1 }; // código 1: repositora ocupada
                        foreach (byte b in "ocupado"u8) q.Add(b);
                        s.Write(q.ToArray());
                        // The pause gives the BYE time to leave before Close.
                        Thread.Sleep(100);
                    }
                    catch (Exception) { }
                    cliente.Close();
                    continue;
                }
                // Session numbers start at 1 and appear in every log line of that session.
                int n = ++contador;
                registro($"poc conexao sessao={n} de={cliente.Client.RemoteEndPoint}");
                atual = new Thread(() =>
                {
                    // Closing the client on cancellation unblocks the session's blocking reads and
                    // writes; disposing reg removes the callback once the session ends.
                    try { using var reg = ct.Register(() => cliente.Close()); new Conexao(cliente, op, n, fim, registro).Rodar(); }
                    catch (Exception e) { registro($"poc erro sessao={n} {e.GetType().Name}: {e.Message}"); }
                    finally { cliente.Dispose(); }
                }) { Name = $"poc-sessao-{n}", IsBackground = true };
                atual.Start();
            }
            // Only the last session can still be running, because a new one starts only after the
            // previous thread has died.
            atual?.Join();
        }
        finally { listener.Stop(); }
    }

    /// <summary>
    /// Holds per-session state shared by the writer, reader, ping and engine-callback threads;
    /// _enviados and _relogio are only touched under _trava.
    /// </summary>
    sealed class Conexao
    {
        readonly TcpClient _c;
        readonly NetworkStream _s;
        readonly Opcoes _op;
        readonly int _sessao;
        readonly long _fimProcesso;
        readonly Action<string> _registro;
        readonly BlockingCollection<byte[]> _fila = new();
        readonly ManualResetEventSlim _helloChegou = new();
        readonly object _trava = new();
        /// <summary>
        /// Pairs of round-trip delay d and clock offset theta taken from PONGs, oldest first,
        /// capped at 16.
        /// </summary>
        readonly List<(long d, long theta)> _relogio = new();
        /// <summary>
        /// Frames awaiting FRAME_STATS, keyed by frameId; tEnvio stays 0 until the writer actually
        /// sends the frame.
        /// </summary>
        readonly Dictionary<uint, (long tCap, long tCod, long tEnvio)> _enviados = new();
        readonly Amostras _capCod = new(), _codRec = new(), _recDec = new(), _decRen = new(), _total = new(), _totalS = new();
        /// <summary>
        /// Bytes accepted into _fila but not yet written; Enviar adds and Escritor subtracts, and
        /// DeveDescartar reads it as backpressure.
        /// </summary>
        long _bytesNaFila;
        volatile bool _fim;
        volatile string? _motivoFim;
        JsonElement _hello;
        MotorDeVideo? _motor;
        /// <summary>
        /// _renSeg is reset at every stats line; the other counters cover the whole session.
        /// </summary>
        int _ren, _semRender, _desc, _semSaida, _renSeg, _idrPedidos;

        public Conexao(TcpClient c, Opcoes op, int sessao, long fimProcesso, Action<string> registro)
        { _c = c; _op = op; _sessao = sessao; _fimProcesso = fimProcesso; _registro = registro;
            // With ReceiveTimeout at 3000, a peer silent for 3 s makes ReadExactly throw, which
            // ends the reader with a "leitura" reason.
            c.NoDelay = true; c.SendBufferSize = 524288; c.ReceiveTimeout = 3000; _s = c.GetStream(); }

        /// <summary>
        /// Builds the wire form; an 8-byte payload yields a 13-byte array with length field 8 and
        /// the type at index 4.
        /// </summary>
        static byte[] Msg(byte tipo, ReadOnlySpan<byte> payload)
        {
            var m = new byte[5 + payload.Length];
            BinaryPrimitives.WriteUInt32BigEndian(m, (uint)payload.Length);
            m[4] = tipo; payload.CopyTo(m.AsSpan(5)); return m;
        }

        // Enfileira e contabiliza os bytes pendentes na fila.
        void Enviar(byte[] m)
        {
            // TryAdd throws once CompleteAdding has run, so sends after shutdown are dropped;
            // bytes are counted only for accepted messages.
            try { if (_fila.TryAdd(m)) Interlocked.Add(ref _bytesNaFila, m.Length); }
            catch (InvalidOperationException) { }
        }

        void Bye(byte codigo, string texto)
        {
            var t = Encoding.UTF8.GetBytes(texto);
            // Capping the text at 1024 bytes keeps the payload within BYE's 1025-byte limit,
            // including the code byte.
            if (t.Length > 1024) t = t[..1024];
            var p = new byte[1 + t.Length]; p[0] = codigo; t.CopyTo(p, 1);
            Enviar(Msg(BYE, p));
            _registro($"poc bye enviado codigo={codigo} texto=\"{texto}\"");
            // ??= keeps the first recorded reason, so later failures do not overwrite why the
            // session ended.
            _motivoFim ??= $"bye {codigo}";
        }

        void Escritor()
        {
            try
            {
                // This is the only thread that writes to the stream, so messages never interleave.
                foreach (var m in _fila.GetConsumingEnumerable())
                {
                    long agora = Relogio.AgoraNs();
                    // Marca o instante de saída no payload; tempo em fila não é tempo de rede.
                    if (m[4] == FRAME)
                    {
                        // Offset 29 is the send-time field of the FRAME payload: frameId at 5,
                        // flags at 9, tCap at 13, tCod at 21, send time at 29, data from 37.
                        BinaryPrimitives.WriteInt64BigEndian(m.AsSpan(29), agora);
                        // Registra o instante de envio do quadro.
                        uint fid = BinaryPrimitives.ReadUInt32BigEndian(m.AsSpan(5));
                        lock (_trava)
                            if (_enviados.TryGetValue(fid, out var reg))
                                _enviados[fid] = (reg.tCap, reg.tCod, agora);
                    }
                    else if (m[4] == PING) BinaryPrimitives.WriteInt64BigEndian(m.AsSpan(5), agora);
                    _s.Write(m);
                    Interlocked.Add(ref _bytesNaFila, -m.Length);
                    // After BYE, waiting 500 ms lets the peer read it; anything still queued is
                    // not sent.
                    if (m[4] == BYE) { Thread.Sleep(500); break; }
                }
            }
            catch (Exception e) { _motivoFim ??= "escrita " + e.GetType().Name; }
            // Setting _fim stops the reader, the ping loop and Transmitir's wait loop.
            _fim = true;
        }

        void Leitor()
        {
            var cab = new byte[5];
            try
            {
                while (!_fim)
                {
                    _s.ReadExactly(cab);
                    uint n = BinaryPrimitives.ReadUInt32BigEndian(cab);
                    byte t = cab[4];
                    var (min, max) = Limites(t);
                    // O tamanho obrigatório sai antes de qualquer leitura ou alocação.
                    if (n < min || n > max) { Bye(3, $"tamanho invalido tipo=0x{t:X2} n={n}"); break; }
                    var p = new byte[n];
                    _s.ReadExactly(p);
                    long recv = Relogio.AgoraNs();
                    switch (t)
                    {
                        case HELLO:
                            if (_helloChegou.IsSet) { Bye(3, "segundo HELLO"); return; }
                            // Invalid JSON throws here and is caught below, ending the session
                            // with a "leitura" reason.
                            _hello = JsonDocument.Parse(p).RootElement.Clone();
                            _registro("poc hello " + Encoding.UTF8.GetString(p));
                            _helloChegou.Set(); break;
                        case PONG:
                            long t0 = BinaryPrimitives.ReadInt64BigEndian(p);
                            long t1 = BinaryPrimitives.ReadInt64BigEndian(p.AsSpan(8));
                            long t2 = BinaryPrimitives.ReadInt64BigEndian(p.AsSpan(16));
                            // Four-timestamp offset estimate: t0=100, t1=1150, t2=1160, recv=130
                            // gives theta=(1050+(-1030)... see below
                            long theta = ((t1 - t0) + (t2 - recv)) / 2;
                            // With the same values, d = 130 - 100 - 10 = 20: the round trip minus
                            // the client's hold time.
                            long d = recv - t0 - (t2 - t1);
                            lock (_trava) { _relogio.Add((d, theta)); if (_relogio.Count > 16) _relogio.RemoveAt(0); }
                            break;
                        case FRAME_STATS: Stats(p); break;
                        case REQUEST_IDR:
                            _idrPedidos++;
                            _registro($"poc request_idr motivo={p[0]}");
                            // Before Transmitir sets _motor, or after it clears it, the request is
                            // counted but not forwarded.
                            _motor?.PedirIdr();
                            break;
                        case BYE:
                            _registro($"poc bye recebido codigo={p[0]} texto=\"{Encoding.UTF8.GetString(p, 1, p.Length - 1)}\"");
                            _motivoFim ??= $"bye recebido {p[0]}";
                            // A BYE from the client ends the reader without answering; Rodar's
                            // finally then sends nothing because _fim is set.
                            _fim = true; return;
                        case PING: break; // o PING da repositora o servidor ignora
                    }
                }
            }
            catch (Exception e) { if (!_fim) _motivoFim ??= "leitura " + e.GetType().Name + ": " + e.Message; }
            _fim = true;
        }

        // (theta, incerteza) da amostra de menor δ medida.
        long Theta(out long incerteza)
        {
            lock (_trava)
            {
                if (_relogio.Count == 0) { incerteza = -1; return 0; }
                var m = _relogio.MinBy(x => x.d);
                incerteza = m.d / 2; return m.theta;
            }
        }

        /// <summary>
        /// Payload offsets: fid 0, status 4, presentation 8, decode 24, output 32, all on the
        /// client clock; a fid with no pending entry, whether aged out or repeated, is ignored.
        /// </summary>
        void Stats(byte[] p)
        {
            uint fid = BinaryPrimitives.ReadUInt32BigEndian(p);
            byte status = p[4];
            long tApres = BinaryPrimitives.ReadInt64BigEndian(p.AsSpan(8));
            long tDec = BinaryPrimitives.ReadInt64BigEndian(p.AsSpan(24));
            long tSaida = BinaryPrimitives.ReadInt64BigEndian(p.AsSpan(32));
            (long tCap, long tCod, long tEnvio) reg;
            lock (_trava) { if (!_enviados.Remove(fid, out reg)) return; }
            switch (status)
            {
                case 0:
                    _ren++; Interlocked.Increment(ref _renSeg);
                    // Subtracting theta moves client times onto the server clock; with
                    // tApres=5_000_000, theta=1_000_000 and tCod=3_000_000, cod_rec is 1 ms.
                    long theta = Theta(out _);
                    _capCod.Add((reg.tCod - reg.tCap) / 1e6);
                    _codRec.Add((tApres - theta - reg.tCod) / 1e6);
                    // A zero decode or output time means the client did not report it, so that
                    // stage is skipped.
                    if (tDec > 0) { _recDec.Add((tDec - tApres) / 1e6); if (tSaida > 0) _decRen.Add((tSaida - tDec) / 1e6); }
                    if (tSaida > 0) { double total = (tSaida - theta - reg.tCap) / 1e6; _total.Add(total); _totalS.Add(total); }
                    break;
                case 1: _semRender++; break;
                case 2: _desc++; break;
                default: _semSaida++; break;
            }
        }

        /// <summary>
        /// Returns null on success, or "code:text" with a single-digit BYE code, which Rodar splits
        /// at index 1.
        /// </summary>
        string? EscolherSessao(out int w, out int h, out int fps, out int kbps)
        {
            w = h = fps = kbps = 0;
            var r = _hello;
            if (!r.TryGetProperty("proto", out var pr) || pr.ValueKind != JsonValueKind.Number) return "3:chave obrigatoria ausente: proto";
            if (pr.GetInt32() != 1) return "2:proto";
            foreach (var req in new[] { "deviceId", "token", "widthPx", "heightPx", "refreshHz", "decoders" })
                if (!r.TryGetProperty(req, out _)) return $"3:chave obrigatoria ausente: {req}";
            var dec = r.GetProperty("decoders");
            if (!dec.EnumerateArray().Any(d => d.TryGetProperty("mime", out var m) && m.GetString() == "video/avc")) return "5:sem video/avc";
            var dims = r.GetProperty("widthPx");
            if (dims.ValueKind != JsonValueKind.Number || !dims.TryGetInt32(out w) || w <= 0) return "3:valor invalido: widthPx";
            dims = r.GetProperty("heightPx");
            if (dims.ValueKind != JsonValueKind.Number || !dims.TryGetInt32(out h) || h <= 0) return "3:valor invalido: heightPx";
            double escala = 1.0;
            if (_op.MaxLargura > 0) escala = Math.Min(escala, (double)_op.MaxLargura / w);
            if (_op.MaxAltura > 0) escala = Math.Min(escala, (double)_op.MaxAltura / h);
            // With 2560x1600 and MaxLargura 1920, escala is 0.75, giving 1920x1200; & ~1 rounds
            // each side down to even, so 1081 becomes 1080.
            w = (int)(w * escala) & ~1; h = (int)(h * escala) & ~1;
            if (w < 2 || h < 2) return "3:valor invalido: widthPx/heightPx";
            double hz = r.TryGetProperty("maxRefreshHz", out var mh) && mh.ValueKind == JsonValueKind.Number ? mh.GetDouble() : 60;
            // With maxRefreshHz 90 and Fps 60, fps is 60; 144 Hz alone is capped to 120.
            fps = Math.Min(Math.Min(_op.Fps, (int)Math.Round(Math.Min(hz, 120))), 120); // 120 fps por desenho: 8,33 ms de janela
            if (fps < 1) return "3:valor invalido: maxRefreshHz";
            kbps = _op.TaxaKbps; // o teto vem da linha de comando
            return null;
        }

        /// <summary>
        /// Order matters: the reader must be running for HELLO to arrive, and the finally always
        /// completes the queue so the writer can exit.
        /// </summary>
        public void Rodar()
        {
            var escritor = new Thread(Escritor) { IsBackground = true, Name = "poc-escritor" };
            var leitor = new Thread(Leitor) { IsBackground = true, Name = "poc-leitor" };
            escritor.Start(); leitor.Start();
            // Um PING a cada 250 ms alimenta a estimativa do relógio durante toda a sessão.
            var ping = new Thread(() => { while (!_fim) { Enviar(Msg(PING, new byte[8])); Thread.Sleep(250); } })
            { IsBackground = true, Name = "poc-ping" };
            ping.Start();
            try
            {
                if (!_helloChegou.Wait(5000)) { Bye(8, "sem HELLO em 5 s"); return; }
                var erro = EscolherSessao(out int w, out int h, out int fps, out int kbps);
                // "5:sem video/avc" becomes code 5 with text "sem video/avc".
                if (erro != null) { byte cod = byte.Parse(erro[..1], CultureInfo.InvariantCulture); Bye(cod, erro[2..]); return; }
                Transmitir(w, h, fps, kbps);
            }
            finally
            {
                // A closing BYE is sent only if nothing has already ended the session.
                if (!_fim && _motivoFim == null) Bye(0, "encerrado");
                // CompleteAdding lets the writer drain the queue and leave; the socket closes only
                // after that join, which is capped at 2 s.
                _fila.CompleteAdding(); escritor.Join(2000); _fim = true;
                try { _c.Close(); } catch { }
                Theta(out long incertezaMax);
                _registro($"poc resumo sessao={_sessao} motivo=\"{_motivoFim}\" renderizados={_ren} sem_render={_semRender} descartados_android={_desc} sem_saida={_semSaida} idr_pedidos={_idrPedidos} theta_incerteza_ms={(incertezaMax / 1e6).ToString("0.0", CultureInfo.InvariantCulture)}");
                _registro($"poc resumo {_capCod.Resumo("cap_cod")} {_codRec.Resumo("cod_rec")} {_recDec.Resumo("rec_dec")} {_decRen.Resumo("dec_ren")} {_total.Resumo("total")}");
            }
        }

        void Transmitir(int w, int h, int fps, int kbps)
        {
            // Com o HELLO validado, os parâmetros efetivos saem na própria SESSION.
            var opcoes = new OpcoesDeVideo(
                GdiName: _op.GdiName, Largura: w, Altura: h, Fps: fps, TaxaKbps: kbps,
                PreferirHardware: true);
            // Blocks on the async factory because this whole session runs on a dedicated thread.
            var motor = MotorDeVideo.CriarAsync(opcoes, _registro, CancellationToken.None).GetAwaiter().GetResult();
            _motor = motor;
            try
            {
                var conteudo = motor.Conteudo;
                // tela reports the captured content rectangle next to the negotiated stream size.
                string sessao = JsonSerializer.Serialize(new
                {
                    proto = 1, sessaoId = _sessao, codec = "h264", mime = "video/avc",
                    widthPx = w, heightPx = h, offeredFps = fps, bitrateKbps = kbps,
                    modo = _op.GdiName == null ? "espelho" : "estender",
                    envelope = "idr",
                    tela = new { x = conteudo.X, y = conteudo.Y, largura = conteudo.Width, altura = conteudo.Height },
                });
                Enviar(Msg(SESSION, Encoding.UTF8.GetBytes(sessao)));
                _registro($"poc sessao n={_sessao} {sessao}");

                // At 60 fps this gives ceil(6) = 6 frames; at 30 fps it gives 3, raised to the
                // minimum of 4.
                int limiteSemRetorno = Math.Max(4, (int)Math.Ceiling(fps * 0.1)); // 100 ms de quadros sem desenho
                // At 20000 kbps and 60 fps, 3 frames come to 125000 bytes, so the 131072 floor
                // applies.
                long limiteBytes = Math.Max(131072, 3L * kbps * 1000 / 8 / fps);  // ~3 quadros na fila de bytes
                uint frameId = 0;
                bool primeiro = true;
                int descRede = 0, env = 0, envSeg = 0;
                // Reports congestion when too many frames lack stats, the oldest was sent over 150
                // ms ago, or the queue holds too many bytes; frames still queued count as sent
                // now, and nothing counts before the first frame.
                motor.DeveDescartar = () =>
                {
                    long agora = Relogio.AgoraNs();
                    int n; long maisAntigo;
                    lock (_trava)
                    {
                        n = _enviados.Count;
                        maisAntigo = _enviados.Count > 0 ? _enviados.Values.Min(x => x.tEnvio == 0 ? agora : x.tEnvio) : agora;
                    }
                    bool ruim = !primeiro && (n > limiteSemRetorno || agora - maisAntigo > 150_000_000
                        || Interlocked.Read(ref _bytesNaFila) > limiteBytes);
                    if (ruim) descRede++;
                    return ruim;
                };
                motor.Encoded += (EncodedAccessUnit au) =>
                {
                    // A keyframe carrying codec config is preceded by CODEC_CONFIG, so the first
                    // FRAME sent is always such a keyframe.
                    if (au.Key && au.CodecConfig != null) Enviar(Msg(CODEC_CONFIG, au.CodecConfig));
                    else if (primeiro) return; // antes da primeira chave, nenhum quadro delta
                    // flags: bit 0 = chave, bit 1 = quadro de atualização do DXGI
                    ushort flags = (ushort)((au.Key ? 1 : 0) | (au.Refresh ? 2 : 0));
                    // 37 = 5 header bytes + 32 payload header bytes; bytes 11 and 12 stay zero,
                    // and 29 is filled in by the writer.
                    var m = new byte[37 + au.AnnexB.Length];
                    BinaryPrimitives.WriteUInt32BigEndian(m, (uint)(32 + au.AnnexB.Length));
                    m[4] = FRAME;
                    BinaryPrimitives.WriteUInt32BigEndian(m.AsSpan(5), frameId);
                    BinaryPrimitives.WriteUInt16BigEndian(m.AsSpan(9), flags);
                    BinaryPrimitives.WriteInt64BigEndian(m.AsSpan(13), au.TCapNs);
                    BinaryPrimitives.WriteInt64BigEndian(m.AsSpan(21), au.TCodNs);
                    au.AnnexB.CopyTo(m, 37);
                    // The entry is stored before queueing, so the writer always finds it when it
                    // stamps tEnvio.
                    lock (_trava) _enviados[frameId] = (au.TCapNs, au.TCodNs, 0);
                    Enviar(m);
                    frameId++; env++; Interlocked.Increment(ref envSeg); primeiro = false;
                };
                motor.Estatistica += linha =>
                {
                    long agora = Relogio.AgoraNs();
                    // Entries sent more than 5 s ago with no stats are evicted, so they stop
                    // counting toward DeveDescartar's backlog.
                    lock (_trava) foreach (uint k in _enviados.Where(x => x.Value.tEnvio != 0 && agora - x.Value.tEnvio > 5_000_000_000).Select(x => x.Key).ToList()) _enviados.Remove(k);
                    Theta(out long incerteza);
                    _registro(string.Create(CultureInfo.InvariantCulture,
                        $"poc stats fps_env={Interlocked.Exchange(ref envSeg, 0)} fps_ren={Interlocked.Exchange(ref _renSeg, 0)} desc_rede={descRede} " +
                        $"sem_retorno={_enviados.Count} {_totalS.Resumo("total")} " +
                        $"incerteza_ms={incerteza / 1e6:0.0} fila_bytes={Interlocked.Read(ref _bytesNaFila)} | {linha}"));
                    // _totalS holds only the current interval, while _total keeps the whole
                    // session for the final summary.
                    _totalS.Limpar();
                };
                motor.Failed += t => { _motivoFim ??= "codificador " + t; _fim = true; };
                // If capture stops, the client is told with code 6; the writer's exit after BYE
                // then sets _fim and ends the wait below.
                motor.StateChanged += e => { _registro($"poc fonte {e}"); if (e == FrameSourceEvent.Failed) Bye(6, "captura parou"); };
                while (!_fim && Relogio.AgoraNs() < _fimProcesso) Thread.Sleep(50);
                _registro($"poc transmitir fim enviados={env} desc_rede={descRede}");
                _registro(motor.Resumo());
            }
            finally { _motor = null; motor.DisposeAsync().AsTask().GetAwaiter().GetResult(); }
        }
    }
}
