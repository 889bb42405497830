namespace Obvevo.Screen.Video;

/// <summary>
/// O fluxo H.264 em Annex B (NALs separados por 00 00 01 ou 00 00 00 01): divide em NALs e
/// separa a configuração (SPS e PPS) do corpo da unidade de acesso.
/// </summary>
public static class AnnexB
{
    private static readonly byte[] Inicio = [0, 0, 0, 1];

    /// <summary>Uma unidade de acesso separada: o corpo e, quando há, a configuração já corrigida.</summary>
    public sealed record Separada(byte[] Corpo, bool Key, byte[]? Config, string? AcaoSps, AnaliseSps? AnaliseSps);

    /// <summary>
    /// Tira SPS (7) e PPS (8) do corpo. O SPS passa pela <see cref="CorrecaoSps"/>; a ação e a
    /// análise do SPS original voltam junto. Uma chave (IDR, 5) sem SPS/PPS próprios leva a
    /// configuração anterior.
    /// </summary>
    public static Separada Separar(byte[] unidade, byte[]? configAnterior, bool cor709)
    {
        var corpo = new List<byte[]>();
        var config = new List<byte[]>();
        var key = false;
        string? acao = null;
        AnaliseSps? analise = null;
        foreach (var nal in Dividir(unidade))
        {
            switch (TipoNal(nal, false))
            {
                case 7:
                    var (dados, resultado, a) = CorrecaoSps.Corrigir(nal, cor709);
                    acao = resultado;
                    analise = a;
                    config.Add(dados);
                    break;
                case 8:
                    config.Add(nal);
                    break;
                case 5:
                    key = true;
                    corpo.Add(nal);
                    break;
                default:
                    corpo.Add(nal);
                    break;
            }
        }
        var novaConfig = config.Count > 0 ? Juntar(config) : key ? configAnterior : null;
        return new Separada(Juntar(corpo), key, novaConfig, acao, analise);
    }

    /// <summary>Os NALs do fluxo, sem os códigos de início nem os zeros que sobram entre eles.</summary>
    public static IEnumerable<byte[]> Dividir(byte[] fluxo)
    {
        var inicio = -1;
        var i = 0;
        while (i + 2 < fluxo.Length)
        {
            if (fluxo[i] == 0 && fluxo[i + 1] == 0 && fluxo[i + 2] == 1)
            {
                if (inicio >= 0 && Aparar(fluxo, inicio, i) is { Length: > 0 } nal) yield return nal;
                i += 3;
                inicio = i;
                continue;
            }
            i++;
        }
        if (inicio >= 0 && Aparar(fluxo, inicio, fluxo.Length) is { Length: > 0 } ultimo) yield return ultimo;
    }

    /// <summary>O nal_unit_type (5 bits de baixo do cabeçalho); <paramref name="comInicio"/> pula o código de início.</summary>
    public static int TipoNal(byte[] nal, bool comInicio)
    {
        var i = 0;
        if (comInicio)
        {
            while (i < nal.Length && nal[i] == 0) i++;
            i++;   // o 01 do código de início
        }
        return i < nal.Length ? nal[i] & 0x1F : -1;
    }

    private static byte[] Aparar(byte[] fluxo, int de, int ate)
    {
        while (ate > de && fluxo[ate - 1] == 0) ate--;
        return fluxo[de..ate];
    }

    private static byte[] Juntar(List<byte[]> nals)
    {
        var saida = new byte[nals.Sum(n => n.Length + Inicio.Length)];
        var p = 0;
        foreach (var n in nals)
        {
            Inicio.CopyTo(saida, p);
            n.CopyTo(saida, p + Inicio.Length);
            p += Inicio.Length + n.Length;
        }
        return saida;
    }
}
