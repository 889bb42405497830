using System.Globalization;

namespace Obvevo.Screen.Video;

/// <summary>
/// Medidas em milissegundos de um trecho do caminho do vídeo, resumidas numa linha de registro.
/// Somadas numa thread e lidas noutra, por isso sob trava.
/// </summary>
public sealed class Amostras
{
    private readonly List<double> _valores = [];

    public void Add(double ms)
    {
        lock (_valores) _valores.Add(ms);
    }

    /// <summary>Ex.: <c>cod_n=60 cod_med=3.1 cod_p95=5.2 cod_max=7.9</c>; sem amostras, só <c>cod_n=0</c>.</summary>
    public string Resumo(string nome)
    {
        double[] v;
        lock (_valores) v = [.. _valores];
        if (v.Length == 0) return $"{nome}_n=0";
        Array.Sort(v);
        // Percentil pelo posto mais próximo, como na regra de queda.
        var p95 = v[Math.Clamp((int)Math.Ceiling(0.95 * v.Length) - 1, 0, v.Length - 1)];
        return string.Create(CultureInfo.InvariantCulture,
            $"{nome}_n={v.Length} {nome}_med={v[v.Length / 2]:0.0} {nome}_p95={p95:0.0} {nome}_max={v[^1]:0.0}");
    }

    public void Limpar()
    {
        lock (_valores) _valores.Clear();
    }
}
