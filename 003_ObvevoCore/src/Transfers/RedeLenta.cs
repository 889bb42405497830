namespace Obvevo.Core.Transfers;

/// <summary>
/// O que quero ler para decidir se a rede esta lenta, e com que motivo avisar (ADR-016).
/// </summary>
public readonly record struct EntradaRedeLenta(
    long TotalBytes,
    long BytesFeitos,
    long MsDesdePrimeiroByte,
    long BytesNaJanela,
    long MsNaJanela,
    string? FaixaWifi,
    bool JaAvisou);

/// <summary>
/// A decisao, e so a decisao: nao fala com rede, nao chama ninguem.
/// </summary>
public readonly record struct DecisaoRedeLenta(bool Avisar, string? Motivo, long? SegundosRestantes);

/// <summary>
/// A regra de "esta lenta" (ADR-016). 1º a faixa: 2,4 GHz com >= 500 MiB ainda por fazer
/// avisa sem medir. 2º o medido: desde o 1º byte >= 7 s, janela de >= 5 s, vazao abaixo de
/// 50 Mbps (6,25 MB/s), e o que sobra a essa vazao >= 2 min.
/// </summary>
public static class RedeLenta
{
    private static readonly DecisaoRedeLenta NaoAvisa = new(false, null, null);

    public const string MotivoFaixa24 = "faixa-2.4";

    public const string MotivoMedido = "medido";

    /// <summary>
    /// >= isto por fazer e a faixa 2,4 GHz: avisa. 500 MiB.
    /// </summary>
    public const long FaixaMinBytes = 524_288_000;

    /// <summary>
    /// Desde o 1º byte desta etapa: 7 s deixa o TCP terminar a subida e a vazao comecar fiel.
    /// </summary>
    public const long DesdePrimeiroByteMinMs = 7_000;

    /// <summary>
    /// A janela sobre a qual a vazao e medida: 5 s - o TCP se recupera de um stall em
    /// segundos (ADR-016).
    /// </summary>
    public const long JanelaMinMs = 5_000;

    /// <summary>
    /// Abaixo disto, na janela, e rede lenta (50 Mbps).
    /// </summary>
    public const double VazaoRapidaBytesPorS = 6_250_000;

    /// <summary>
    /// Menos que isto restando: a tela nova nao avisa (avisar com um fim perto nao ajuda).
    /// </summary>
    public const double RestanteMinS = 120;

    /// <summary>
    /// Order matters. An earlier warning ends everything. The band rule runs before the timing
    /// gates because it needs no measurement.
    /// </summary>
    public static DecisaoRedeLenta Avaliar(EntradaRedeLenta entrada)
    {
        if (entrada.JaAvisou)
        {
            return NaoAvisa;
        }

        var restante = entrada.TotalBytes - entrada.BytesFeitos;

        // A faixa 2,4 GHz basta, sem medir, quando ainda falta muito.
        if (string.Equals(entrada.FaixaWifi, "2.4", StringComparison.Ordinal)
            && restante >= FaixaMinBytes)
        {
            // There is no seconds estimate here because nothing was measured.
            return new DecisaoRedeLenta(true, MotivoFaixa24, null);
        }

        if (entrada.MsDesdePrimeiroByte < DesdePrimeiroByteMinMs
            || entrada.MsNaJanela < JanelaMinMs)
        {
            return NaoAvisa;
        }

        // This is bytes per second. MsNaJanela is at least 5,000 here, so there is no division by
        // zero. Example: 25,000,000 bytes in 5,000 ms gives 5,000,000 B/s, which counts as slow.
        var vazao = entrada.BytesNaJanela * 1000d / entrada.MsNaJanela;
        // Zero or negative progress in the window never warns.
        if (!(vazao > 0 && vazao < VazaoRapidaBytesPorS))
        {
            return NaoAvisa;
        }

        // Example: 1,000,000,000 bytes left at 5,000,000 B/s is 200 s, above 120, so it warns with
        // 200. A negative remainder gives a negative time and no warning.
        var segundosRestantes = restante / vazao;
        if (!double.IsFinite(segundosRestantes) || segundosRestantes < RestanteMinS)
        {
            return NaoAvisa;
        }

        return new DecisaoRedeLenta(true, MotivoMedido, (long)Math.Ceiling(segundosRestantes));
    }
}
