namespace Obvevo.Screen.Video;

using Obvevo.Core.Screen.Api;

/// <summary>
/// O motor de vídeo inteiro como biblioteca — mesma lógica que o teste provado. DDA → conversor
/// BGRA→NV12 (na GPU, no destino como ID3D11Texture2D — requisito dos codificadores assíncronos
/// do Windows 11) → Media Foundation, emitindo <see cref="Encoded"/> com a Unidade de Acesso.
/// Expõe <see cref="IFrameSource"/> e <see cref="IVideoEncoder"/>: o core do ObveVo consome as
/// unidades de acesso como qualquer outro produtor.
/// </summary>
public sealed class MotorDeVideo : IAsyncDisposable {
    private readonly OpcoesDeVideo _op;
    private readonly Action<string>? _registro;
    private readonly PoliticaDeEntrega _politica;
    private readonly RegraDeQueda? _queda;
    private CapturaDda _cap = null!;
    private ConversorNv12 _conv = null!;
    private CodificadorMf _cod = null!;
    private long _ultimoTCap;
    private volatile bool _ligado, _encerrado;
    private long _t0;
    private int _novos, _codificados, _refrescos, _keys, _descRede, _descCodificador, _saidas;
    private long _bytes;
    private long _proximaEstatistica;
    private int _novosAntes, _codAntes;

    private MotorDeVideo(OpcoesDeVideo op, Action<string>? registro) {
        _op = op;
        _registro = registro;
        _politica = new(op.Fps);
        _queda = op.RegraDeQueda ? new RegraDeQueda(op.Fps) : null;
    }

    public static async Task<MotorDeVideo> CriarAsync(
        OpcoesDeVideo op, Action<string>? registro, CancellationToken ct) {
        var m = new MotorDeVideo(op, registro);
        try {
            // Tempo de espera alinhado ao passo: o DDA costuma devolver o seu refresco depois do
            // prazo, e o vídeo caía para o ritmo do prazo.
            m._cap = new CapturaDda(op.GdiName, registro) {
                EsperaMs = Math.Max(4, 500 / op.Fps),
                IntervaloDoPonteiroNs = 1_000_000_000L / op.Fps,
            };
            await m._cap.StartAsync(ct).ConfigureAwait(false);

            // Conversion runs on the CPU when forced, or when the capture device reports no video
            // support.
            m._conv = new ConversorNv12(m._cap.Device, m._cap.Contexto, op.Largura, op.Altura,
                op.ForcarCpu || !m._cap.SuporteDeVideo, registro);

            // NV12 saindo da GPU alimenta os dois escopos de codificador. Pedir hardware continua
            // sendo preferência, não promessa.
            m._cod = CodificadorMf.Criar(m._cap.Device, new EncoderSettings(op.Largura, op.Altura,
                op.Fps, op.TaxaKbps), op.PreferirHardware, m._conv.NaGpu, registro, true);
            if (!m._cod.IsHardware) registro?.Invoke("video sem codificador de hardware");

            // O conteúdo encaixado no fluxo segue a imagem girada: num monitor em retrato a
            // largura e a altura da saída trocam de lugar.
            var largura = m._cap.Rotacao is global::Vortice.DXGI.ModeRotation.Rotate90
                or global::Vortice.DXGI.ModeRotation.Rotate270 ? m._cap.Altura : m._cap.Largura;
            var altura = m._cap.Rotacao is global::Vortice.DXGI.ModeRotation.Rotate90
                or global::Vortice.DXGI.ModeRotation.Rotate270 ? m._cap.Largura : m._cap.Altura;
            m.Conteudo = PerfilDeVideo.Encaixe(largura, altura, op.Largura, op.Altura);

            m.Ligar();
            return m;
        } catch {
            // This releases whatever was built so far; DisposeAsync tolerates fields that are
            // still null.
            await m.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>A fonte genérica de quadros GPU — o que o core consome.</summary>
    public IFrameSource Fonte => _cap;
    /// <summary>O codificador genérico (IAsyncDisposable + Encoded) — o que o core consome.</summary>
    public IVideoEncoder Codificador => _cod;
    public string GdiName => _cap.GdiName;
    public (int Largura, int Altura) TamanhoDaFonte => (_cap.Largura, _cap.Altura);
    public string Conversao => _conv.Caminho;
    /// <summary>A área do vídeo dentro do fluxo em pixels inteiros — muda só no quadro
    /// em que o conversor começou a usar o tamanho novo.</summary>
    public PixelRect Conteudo { get; private set; }
    /// <summary>O fps em vigor: o do arranque até a regra de queda reduzi-lo.</summary>
    public int Fps => _politica.Fps;
    /// <summary>Deve devolver true quando não há nenhum destino a receber a unidade de acesso.</summary>
    public Func<bool>? DeveDescartar { get; set; }

    /// <summary>Unidade de Acesso H.264 Annex B já pronta para o core remeter — o ponto único de
    /// saída.</summary>
    public event Action<EncodedAccessUnit>? Encoded;
    public event Action<FrameSourceEvent>? StateChanged;
    /// <summary>A fonte ou o codificador desistiram: o alvo tem de cair.</summary>
    public event Action<string>? Failed;
    /// <summary>O conteúdo mudou de medida dentro do fluxo.</summary>
    public event Action<PixelRect>? ConteudoMudou;
    /// <summary>Estatística periódica: novos e codificados este segundo, tempo de trabalho por
    /// quadro (mapeamento do DDA + conversão + codificação) e fps alvo — para saber se o
    /// codificador de hardware acompanha.</summary>
    public event Action<string>? Estatistica;

    private void Ligar() {
        _cod.Encoded += AoCodificar;
        _cod.Failed += t => Failed?.Invoke(t);
        _conv.ConteudoMudou += c => {
            // Repeated reports of the same rectangle raise no event.
            if (c == Conteudo) return;
            Conteudo = c;
            ConteudoMudou?.Invoke(c);
        };
        _cap.StateChanged += AoEstado;
        _cap.FrameArrived += AoQuadro;
        _cap.Passo += AoPasso;
        _t0 = Relogio.AgoraNs();
        _proximaEstatistica = _t0 + 1_000_000_000L;
        // This is set only after every handler is wired, and before RepeatLast, so AoQuadro does
        // not ignore the repeated frame.
        _ligado = true;
        // Imagem estática vira o primeiro quadro — uma conexão aberta num quadro parado recebe o
        // vídeo sem depender do relógio de ociosidade.
        _cap.RepeatLast();
    }

    /// <summary>IDR sob demanda: só guarda o pedido. A politica aplica no proximo passo
    /// codificado — nunca anula refresco ja decidido nem consome pedido no meio da
    /// conversao.</summary>
    public void PedirIdr() {
        lock (_trava) _politica.PedirIdr();
    }

    private void AoEstado(FrameSourceEvent e) {
        if (e == FrameSourceEvent.Recovered) PedirIdr();   // troca de área de trabalho — vira quadro-chave
        StateChanged?.Invoke(e);
    }

    private void AoQuadro(GpuFrame f) {
        // Frames that arrive before wiring or after dispose are dropped.
        if (!_ligado || _encerrado) return;
        var agora = Relogio.AgoraNs();
        DecisaoDeEntrega d;
        lock (_trava) {
            _novos++;
            d = _politica.AoQuadroNovo(agora);
        }
        if (d.Codificar) Entregar(f, d, agora);
        EmitirEstatisticaSeVenceu(agora);
    }

    private void AoPasso(long agora) {
        if (!_ligado || _encerrado) return;
        DecisaoDeEntrega d;
        lock (_trava) d = _politica.AoPasso(agora);
        // Steps reuse the last captured frame; before any frame exists there is nothing to resend.
        if (d.Codificar && _cap.UltimoQuadro is { } u) Entregar(u, d, agora);
        EmitirEstatisticaSeVenceu(agora);
    }

    private readonly object _trava = new();
    private readonly Amostras _trabalho = new();   // tempo de trabalho por quadro entregue
    private readonly Amostras _capCod = new();     // da captura à codificação, por unidade que saiu

    private void Entregar(GpuFrame bgra, DecisaoDeEntrega d, long agora) {
        // A drop here is reported as not accepted. A new frame therefore stays pending and the
        // next step retries it without moving the cadence.
        if (DeveDescartar?.Invoke() ?? false) {   // ninguém receberia — não codifica
            lock (_trava) _politica.Entregue(d, agora, aceito: false);
            _descRede++;
            return;
        }
        // Timestamps must strictly increase. A refresh reuses an old image, so it is stamped with
        // the current time, and every stamp is at least 1 000 ns past the previous one. Example:
        // two frames captured at 5 000 000 ns go out as 5 000 000 and 5 001 000.
        var t = Math.Max(d.Refresco ? agora : bgra.TCapNs, _ultimoTCap + 1_000);
        _ultimoTCap = t;

        var inicio = System.Diagnostics.Stopwatch.GetTimestamp();
        // The IDR is forced before this frame is submitted so that this frame becomes the key.
        if (d.ForcarKey) _cod.ForceIdr();
        bool aceito;
        if (_conv.NaGpu) {
            // NV12 em textura: requisito dos codificadores assíncronos.
            var tex = _conv.ParaTextura(bgra with { TCapNs = t }, _cap.Rotacao);
            aceito = _cod.Encode(tex, d.Refresco);
        } else {
            // On the CPU path the encoder supplies the destination buffer and stride, and the
            // timestamp is passed separately.
            aceito = _cod.EncodeFromMemory((dst, passo) => _conv.ParaMemoria(bgra, dst, passo), t, d.Refresco);
        }
        var ms = System.Diagnostics.Stopwatch.GetElapsedTime(inicio).TotalMilliseconds;
        _trabalho.Add(ms);
        lock (_trava) _politica.Entregue(d, agora, aceito);
        // Rejected frames still count in the work-time samples but never feed the fall rule.
        if (!aceito) { _descCodificador++; return; }
        _codificados++;
        if (d.Refresco) _refrescos++;
        // Performance invisível, queda visível: a regra observa o custo de entregar cada quadro e,
        // quando o percentil mostra que o hardware não acompanha este perfil, reduz o fps
        // em vez de deixar a conexão afundar. Nunca troca resolução.
        if (_queda?.Registrar(ms) == true) {
            lock (_trava) _politica.DefinirFps(_queda.Fps);
            // These are the same formulas used at creation. At 30 fps the wait becomes 16 ms and
            // the pointer interval 33 333 333 ns.
            _cap.EsperaMs = Math.Max(4, 500 / _queda.Fps);
            _cap.IntervaloDoPonteiroNs = 1_000_000_000L / _queda.Fps;
            _registro?.Invoke(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"video queda fps={_queda.Fps} p95_ms={_queda.P95DaQueda:0.0} codificador=\"{_cod.Name}\" hardware={_cod.IsHardware}"));
        }
    }

    private void AoCodificar(EncodedAccessUnit au) {   // ponto único de saída
        // Any key unit satisfies a pending request, including keys the encoder emits on its own.
        if (au.Key)
            lock (_trava) _politica.KeySaiu();
        _saidas++;
        if (au.Key) _keys++;
        _bytes += au.AnnexB.Length + (au.CodecConfig?.Length ?? 0);
        // Units without a capture time are left out of the capture-to-encode latency.
        if (au.TCapNs > 0) _capCod.Add((au.TCodNs - au.TCapNs) / 1e6);   // o caminho real do quadro
        Encoded?.Invoke(au);
    }

    private void EmitirEstatisticaSeVenceu(long agora) {
        // With no subscriber nothing is reset, so the first line after subscribing covers
        // everything since the previous line.
        if (agora < _proximaEstatistica || Estatistica is null) return;
        _proximaEstatistica += 1_000_000_000L;
        // After a gap longer than a second, the schedule restarts from now instead of emitting one
        // line per missed second.
        if (agora > _proximaEstatistica) _proximaEstatistica = agora + 1_000_000_000L;
        var s = string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"video t={(agora - _t0) / 1_000_000_000L} novos={_novos - _novosAntes} cod={_codificados - _codAntes} fps_alvo={Fps} " +
            $"keys={_keys} refrescos={_refrescos} desc_rede={_descRede} desc_cod={_descCodificador} " +
            $"{_trabalho.Resumo("trabalho")} {_cod.TMap.Resumo("map")} {_cod.TCod.Resumo("cod")} {_capCod.Resumo("cap_cod")}");
        _novosAntes = _novos; _codAntes = _codificados;
        _trabalho.Limpar(); _capCod.Limpar();
        Estatistica?.Invoke(s);
    }

    public string Resumo() {
        var s = (Relogio.AgoraNs() - _t0) / 1e9;
        // Math.Max(s, 0.001) keeps the rates finite right after start.
        return string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"video resumo saida={GdiName} fonte={_cap.Largura}x{_cap.Altura} fluxo={_op.Largura}x{_op.Altura} " +
            $"fps_alvo={_op.Fps} fps_final={Fps} kbps_alvo={_op.TaxaKbps} conversao={Conversao} " +
            $"codificador=\"{_cod.Name}\" hardware={_cod.IsHardware} dda=\"{_cap.Metodo}\" " +
            $"duracao_s={s:0.0} novos={_novos} codificados={_codificados} saidas={_saidas} qps={_codificados / Math.Max(s, 0.001):0.0} " +
            $"keys={_keys} refrescos={_refrescos} desc_rede={_descRede} desc_cod={_descCodificador} " +
            $"kbps_real={_bytes * 8 / Math.Max(s, 0.001) / 1000:0} {_cod.TMap.Resumo("map")} {_cod.TCod.Resumo("cod")} {_conv.TConversao.Resumo("conv")}");
    }

    public async ValueTask DisposeAsync() {
        if (_encerrado) return;
        // This is set before the capture is released, so callbacks still in flight return early.
        _encerrado = true;
        _ligado = false;
        if (_cap is not null) await _cap.DisposeAsync().ConfigureAwait(false);
        if (_cod is not null) await _cod.DisposeAsync().ConfigureAwait(false);
        _conv?.Dispose();
    }
}

/// <summary>
/// As medidas do vídeo: taxa de bits, tamanho do fluxo e encaixe do conteúdo dentro dele.
/// </summary>
public static class PerfilDeVideo {
    /// <summary>Limite do fluxo em software: 1920×1200 (ou 1200×1920 em retrato).</summary>
    public const int LarguraMaximaSoftware = 1920;
    public const int AlturaMaximaSoftware = 1200;
    public static int TaxaKbps(int largura, int altura, int fps) {
        // The rate is linear in pixels per second: 35 000 kbps at 199 065 600 pixels/s, clamped to
        // 8 000–50 000. Example: 1920×1080 at 60 fps gives 124 416 000 pixels/s and 21 875 kbps.
        // 1280×720 at 30 fps gives 4 861, which is raised to 8 000.
        var kbps = 35_000 * ((double)largura * altura * fps) / 199_065_600.0;
        return (int)Math.Min(50_000, Math.Max(8_000, Math.Round(kbps, MidpointRounding.AwayFromZero)));
    }
    /// <summary>
    /// Tamanho da stream que mantém o aspecto da área capturada, sempre com dimensões pares.
    /// Hardware usa 1:1; software cabe no retângulo fixo de 1920×1200.
    /// </summary>
    public static (int Largura, int Altura) TamanhoDoFluxo(int larguraPainel, int alturaPainel, bool hardware) {
        if (larguraPainel <= 0 || alturaPainel <= 0)
            throw new ArgumentOutOfRangeException(nameof(larguraPainel));
        // Dimensions are rounded down to even (1921 → 1920), because NV12 halves the chroma in
        // both directions.
        var largura = larguraPainel & ~1;
        var altura = alturaPainel & ~1;
        if (hardware)
            return (largura, altura);       // 1:1 com a área capturada
        // Software: mantém a razão dentro de 1920x1200 (ou 1200x1920 em retrato).
        var maxL = largura >= altura ? LarguraMaximaSoftware : AlturaMaximaSoftware;
        var maxA = largura >= altura ? AlturaMaximaSoftware : LarguraMaximaSoftware;
        if (largura <= maxL && altura <= maxA)
            return (largura, altura);
        // Example: 2560×1440 scales by min(0.75, 0.833) = 0.75 to 1920×1080.
        var escala = Math.Min((double)maxL / largura, (double)maxA / altura);
        return ((int)Math.Round(largura * escala) & ~1, (int)Math.Round(altura * escala) & ~1);
    }

    /// <summary>
    /// Razão do vídeo dentro do fluxo: centralizado e com dimensões pares. A sobra sai preta.
    /// </summary>
    public static PixelRect Encaixe(int larguraFonte, int alturaFonte, int larguraFluxo, int alturaFluxo) {
        // Without a known source size, the content fills the whole stream.
        if (larguraFonte <= 0 || alturaFonte <= 0)
            return new PixelRect(0, 0, larguraFluxo, alturaFluxo);
        // Example: 1920×1080 fitted into 1920×1200 gives scale 1, a 1920×1080 rectangle at offset
        // (0, 60).
        var escala = Math.Min((double)larguraFluxo / larguraFonte, (double)alturaFluxo / alturaFonte);
        // Limitada ao fluxo: o arredondamento da razão nunca pode empurrar o retângulo para fora.
        var largura = Math.Min(larguraFluxo, (int)Math.Round(larguraFonte * escala)) & ~1;
        var altura = Math.Min(alturaFluxo, (int)Math.Round(alturaFonte * escala)) & ~1;
        // Offsets are also rounded down to even, so any uneven leftover goes to the right or
        // bottom.
        var offsetH = ((larguraFluxo - largura) / 2) & ~1;
        var offsetV = ((alturaFluxo - altura) / 2) & ~1;
        return new PixelRect(offsetH, offsetV, largura, altura);
    }
}

/// <summary>
/// A regra de 14 ms: depois das medidas de aquecimento, quando o percentil 95 das últimas 60
/// medidas passa do limite, o fps cai para 30 — uma vez só, e a amostra antiga é descartada.
/// </summary>
public sealed class RegraDeQueda {
    /// <summary>Fps da queda: p95 acima de 14 ms em 60 medidas pós-aquecimento reduz para 30 fps.</summary>
    public const int FpsReduzido = 30;

    private readonly double _limiteMs;
    private readonly int _janela;
    private readonly int _aquecimento;
    private readonly Queue<double> _amostras;
    private int _ignorados;
    public int Fps { get; private set; }
    public double? P95DaQueda { get; private set; }

    public RegraDeQueda(int fpsInicial, double limiteMs = 14, int janela = 60, int aquecimento = 30) {
        _limiteMs = limiteMs;
        _janela = janela;
        _aquecimento = aquecimento;
        _amostras = [];
        Fps = fpsInicial;
    }

    public bool Registrar(double msPorQuadro) {
        // The rule fires once. At or below 30 fps it never fires again, and that includes starting
        // there.
        if (Fps <= FpsReduzido) return false;
        // The first 30 measurements are discarded as warm-up, and no decision is made until the
        // 60-sample window is full.
        if (_ignorados < _aquecimento) { _ignorados++; return false; }
        _amostras.Enqueue(msPorQuadro);
        if (_amostras.Count > _janela) _amostras.Dequeue();
        if (_amostras.Count < _janela) return false;
        var ordenadas = _amostras.Order().ToArray();
        // This is a nearest-rank percentile. With 60 samples the index is ceil(57) − 1 = 56, the
        // 57th smallest value.
        var p95 = ordenadas[Math.Clamp((int)Math.Ceiling(0.95 * ordenadas.Length) - 1, 0, ordenadas.Length - 1)];
        if (p95 <= _limiteMs) return false;
        Fps = FpsReduzido;
        P95DaQueda = p95;
        _amostras.Clear();
        return true;
    }
}

/// <summary>O que a política decidiu fazer com um passo: codificar ou não, forçar IDR, reenviar a imagem.</summary>
public readonly record struct DecisaoDeEntrega(bool Codificar, bool ForcarKey, bool Refresco)
{
    public static DecisaoDeEntrega Nada => default;
}

/// <summary>
/// A cadência de entrega: quadros novos saem no ritmo do fps, pedidos de IDR saem no próximo
/// passo e o conteúdo parado é reentregue como refresco.
/// </summary>
/// <remarks>
/// O refresco de parado é o batimento de vida do caminho: depois de <see cref="OciosidadeNs"/>
/// sem quadro novo, o passo reentrega a última imagem como IDR, uma vez por parada.
/// </remarks>
public sealed class PoliticaDeEntrega {
    /// <summary>Tempo sem quadro novo até o passo reentregar a imagem parada.</summary>
    public const long OciosidadeNs = 150_000_000;

    public int Fps { get; private set; }
    private long _intervaloNs;
    private bool _temImagem, _naoEntregue;
    private bool _idrPendente = true, _idrEmVoo;   // a primeira key tem de sair logo
    private long _ultimaEntregaNs = -4611686018427387904;   // long.MinValue/2: a subtração não transborda
    private long _ultimoNovoNs = -4611686018427387904;
    private bool _refrescado = true;

    public PoliticaDeEntrega(int fps) => DefinirFps(fps);

    public void DefinirFps(int fps) {
        if (fps <= 0) throw new ArgumentOutOfRangeException(nameof(fps));
        Fps = fps;
        _intervaloNs = 1_000_000_000L / fps;
    }

    public bool IdrPendente => _idrPendente;
    public void PedirIdr() => _idrPendente = true;

    public DecisaoDeEntrega AoQuadroNovo(long agoraNs) {
        _temImagem = true;
        _ultimoNovoNs = agoraNs;
        _refrescado = false;
        // A new frame that arrives before 90 % of the interval has passed is held and flagged for
        // the next step. At 60 fps the interval is 16 666 666 ns, so a frame closer than 14 999
        // 999 ns to the last delivery waits.
        if (agoraNs - _ultimaEntregaNs < _intervaloNs * 9 / 10) { _naoEntregue = true; return DecisaoDeEntrega.Nada; }
        return new(true, ForcarIdrAgora(), false);
    }

    public DecisaoDeEntrega AoPasso(long agoraNs) {
        // The order matters: a held new frame goes first, then a pending IDR, then the idle
        // refresh. Nothing is sent before the first image, or before a full interval has passed
        // since the last accepted delivery.
        if (!_temImagem || agoraNs - _ultimaEntregaNs < _intervaloNs) return DecisaoDeEntrega.Nada;
        if (_naoEntregue) return new(true, ForcarIdrAgora(), false);
        if (_idrPendente && !_idrEmVoo) return new(true, true, true);
        // This happens once per pause. An accepted forced key sets the refreshed flag, and only a
        // new frame clears it.
        if (!_refrescado && agoraNs - _ultimoNovoNs >= OciosidadeNs) return new(true, true, true);
        return DecisaoDeEntrega.Nada;
    }

    /// <summary>IDR só conta como liberado quando ele saiu com Key; enquanto está em voo não é pedido de novo.</summary>
    private bool ForcarIdrAgora() => _idrPendente && !_idrEmVoo;

    /// <summary>Marca a entrega na cadência somente quando a saída foi aceita — uma saída descartada
    /// não pode andar o relógio. Um quadro novo descartado deixa NaoEntregue ligado, garantindo que o
    /// próximo passo primeiro tente recuperar antes de esperar mais uma novidade.</summary>
    public void Entregue(DecisaoDeEntrega d, long agoraNs, bool aceito) {
        if (!aceito) {
            // A dropped refresh leaves nothing pending. The delivery time did not move, so the
            // next step decides again.
            if (!d.Refresco) _naoEntregue = true;   // quadro novo descartado continua pendente
            return;
        }
        _ultimaEntregaNs = agoraNs;
        _naoEntregue = false;
        // An accepted forced key marks the pending IDR as in flight, so it is not forced again
        // until a key unit comes out. It also counts as the refresh for the current pause.
        if (d.ForcarKey) { _idrEmVoo = _idrPendente; _refrescado = true; }
    }

    public void KeySaiu() { _idrPendente = false; _idrEmVoo = false; }

    /// <summary>IDR forçado perdido continua pendente para o próximo passo.</summary>
    public void ForcadoPerdido() { _idrEmVoo = false; _idrPendente = true; }
}

public static class ProntidaoDoCodificador {
    /// A Media Foundation não entrega codificadores H.264 quando falta o Media Feature Pack
    /// (Windows N/KN).
    public static string? MotivoParaNaoAnunciar(Func<(IReadOnlyList<string> Sincronos, IReadOnlyList<string> Assincronos)> listar) {
        try {
            var (sincronos, assincronos) = listar();
            // The encoder is ready as soon as either list has an entry; null means there is no
            // reason to withhold it.
            return sincronos.Count + assincronos.Count > 0 ? null
                : "nenhum codificador H.264 da Media Foundation (Windows N sem o Media Feature Pack?)";
        } catch (Exception ex) {
            // Any failure while listing becomes a reason string instead of an exception.
            return $"a Media Foundation não respondeu ({ex.GetType().Name}: {ex.Message})";
        }
    }
}

/// <summary>Um passo de recuo: quanto esperar, se desiste e se entrou na área segura.</summary>
public readonly record struct PassoDeRecuo(int EsperaMs, bool Desistir, bool EntrouNaAreaSegura);
