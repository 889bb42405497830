using System.Collections.Generic;

namespace Obvevo.App.Arrasto;

/// <summary>
/// Valores de uma animação por quadros-chave: cada valor tem o seu tempo, e
/// entre dois quadros a interpolação é linear.
/// </summary>
public static class QuadrosDoArrasto
{
    /// <summary>O valor da animação no instante t, com os tempos em segundos.</summary>
    public static double Valor(double t, IReadOnlyList<double> valores, IReadOnlyList<double> tempos)
    {
        if (valores.Count == 0)
        {
            return 0;
        }

        // Lists of different lengths, or a t at or before the first time, give the first value.
        // The times must be in ascending order.
        if (valores.Count != tempos.Count || t <= tempos[0])
        {
            return valores[0];
        }

        for (var i = 1; i < tempos.Count; i++)
        {
            if (t <= tempos[i])
            {
                var duracao = tempos[i] - tempos[i - 1];
                // A zero or negative span jumps straight to the later value. With times [0, 1],
                // values [0, 10] and t = 0.25, the result is 2.5.
                var fracao = duracao <= 0 ? 1 : (t - tempos[i - 1]) / duracao;
                return valores[i - 1] + (valores[i] - valores[i - 1]) * fracao;
            }
        }

        // After the last time the last value is held.
        return valores[^1];
    }
}
