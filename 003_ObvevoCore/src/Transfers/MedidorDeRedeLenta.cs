namespace Obvevo.Core.Transfers;

/// <summary>
/// O que ela faz com um PENDING_PROGRESS (ADR-016). Pura e sem i/o: so olha as contas que
/// guarda e o relogio que recebe - testa sem rede.
/// </summary>
public sealed class MedidorDeRedeLenta
{
    /// <summary>
    /// Desde o 1º byte desta etapa, quanto esperar antes de tomar a base da janela: a subida
    /// do TCP.
    /// </summary>
    public const long SubidaDoTcpMs = 2_000;

    /// <summary>
    /// Entre amostras desta etapa: o poller pergunta a cada 250 ms.
    /// </summary>
    private const long EspacoEntreAmostrasMs = 250;

    /// <summary>
    /// As amostras tomadas depois da base; a base anda para a mais nova que ja tenha
    /// RedeLenta.JanelaMinMs de idade.
    /// </summary>
    private readonly Queue<(long Ms, long Bytes)> _depoisDaBase = new();

    private (long Ms, long Bytes)? _base;

    private long? _primeiroMs;

    private long? _lentaDesde;

    private long _ultimaAmostraMs;

    private long _ultimoMs;

    public bool JaAvisou { get; private set; }

    /// <summary>
    /// Se houve avanco nos ultimos RedeLenta.JanelaMinMs.
    /// </summary>
    public bool AndandoAgora(long msAgora)
    {
        // Quem nunca andou nao esta "andando".
        return _primeiroMs is not null && msAgora - _ultimoMs < RedeLenta.JanelaMinMs;
    }

    /// <summary>
    /// Uma rajada so nasce com PENDING_PROGRESS de progresso (> 0), nao com um 1º passo
    /// zero (ADR-016).
    /// </summary>
    public DecisaoRedeLenta Registrar(
        long totalBytes,
        long bytesFeitos,
        long msAgora,
        bool dividindoARede = false)
    {
        // Zero or negative progress returns no warning and starts nothing, not even the moving
        // clock.
        if (bytesFeitos <= 0)
        {
            return default;
        }

        // O relogio de quem anda, antes do aviso.
        _ultimoMs = msAgora;

        // Quem ja avisou nao precisa mais do computo.
        if (JaAvisou)
        {
            return default;
        }

        // The first positive sample only marks the start, so there is no window yet.
        if (_primeiroMs is not { } primeiro)
        {
            _primeiroMs = msAgora;
            return default;
        }

        var desdePrimeiro = msAgora - primeiro;

        // Samples closer than 250 ms apart are dropped, which keeps the queue to about 20 entries
        // per 5 s window.
        if (desdePrimeiro >= SubidaDoTcpMs)
        {
            if (_base is null)
            {
                _base = (msAgora, bytesFeitos);
                _ultimaAmostraMs = msAgora;
            }
            else if (msAgora - _ultimaAmostraMs >= EspacoEntreAmostrasMs)
            {
                _depoisDaBase.Enqueue((msAgora, bytesFeitos));
                _ultimaAmostraMs = msAgora;
            }
        }

        if (_base is not { } baseAtual)
        {
            return default;
        }

        // Desliza a base para a amostra mais nova com pelo menos uma janela de idade.
        while (_depoisDaBase.TryPeek(out var alvo) && alvo.Ms <= msAgora - RedeLenta.JanelaMinMs)
        {
            baseAtual = _depoisDaBase.Dequeue();
        }

        _base = baseAtual;

        // The band is null, so only the measured rule applies here. The earliest possible warning
        // comes about 12,000 ms after the first byte: the base is near 2,000 ms, the window fills
        // at 7,000 ms, then it must stay slow 5 s more.
        var decisao = RedeLenta.Avaliar(new EntradaRedeLenta(
            TotalBytes: totalBytes,
            BytesFeitos: bytesFeitos,
            MsDesdePrimeiroByte: desdePrimeiro,
            BytesNaJanela: bytesFeitos - baseAtual.Bytes,
            MsNaJanela: msAgora - baseAtual.Ms,
            FaixaWifi: null,
            JaAvisou: false));

        // Any fast reading, or a shared network, resets the slow timer.
        if (!decisao.Avisar || dividindoARede)
        {
            _lentaDesde = null;
            return default;
        }

        // O cronometro do alerta nao corre sozinho: nasce na 1ª rajada lenta, zera quando ela
        // melhora. Menos de 5 s lento nao cria aviso.
        _lentaDesde ??= msAgora;

        if (msAgora - _lentaDesde < RedeLenta.JanelaMinMs)
        {
            return default;
        }

        JaAvisou = true;

        // It warns only once. After this, Registrar returns before touching the samples, so they
        // are dropped.
        _depoisDaBase.Clear();

        return decisao;
    }
}
