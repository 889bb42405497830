using System;

namespace Obvevo.App.Arrasto;

/// <summary>
/// Curva de tempo tipo cubic-bezier CSS: x1, y1, x2, y2 entre 0 e 1 (os
/// extremos são [0, 0] e [1, 1]).
/// </summary>
public sealed class CurvaDoArrasto(double x1, double y1, double x2, double y2)
{
    /// <summary>O valor da curva no instante t (como o <c>cubic-bezier</c> do CSS).</summary>
    public double Em(double t)
    {
        // Outside 0–1 the curve is pinned to its end points without being evaluated.
        if (t <= 0)
        {
            return 0;
        }

        if (t >= 1)
        {
            return 1;
        }

        // Newton-Raphson no parâmetro da curva (até 8 passos, para antes se o
        // passo é pequeno)...
        var u = t;
        for (var passo = 0; passo < 8; passo++)
        {
            var erro = Coordenada(u, x1, x2) - t;
            if (Math.Abs(erro) < 1e-7)
            {
                return Coordenada(u, y1, y2);
            }

            var derivada = Derivada(u, x1, x2);
            if (Math.Abs(derivada) < 1e-6)
            {
                break; // tangente plana: pula para a busca binária.
            }

            u -= erro / derivada;
        }

        // ...com Newton-Raphson quebrado (tangente plana), busca binária.
        double baixo = 0, alto = 1;
        // The bisection starts again from t within [0, 1], dropping Newton's last guess. It relies
        // on x(u) rising, which holds while x1 and x2 stay in [0, 1].
        u = t;
        for (var passo = 0; passo < 40; passo++)
        {
            var x = Coordenada(u, x1, x2);
            if (Math.Abs(x - t) < 1e-7)
            {
                break;
            }

            if (x < t)
            {
                baixo = u;
            }
            else
            {
                alto = u;
            }

            u = (baixo + alto) / 2;
        }

        return Coordenada(u, y1, y2);
    }

    /// <summary>
    /// Cubic Bezier coordinate with end points 0 and 1. For Linear (p1 = 0, p2 = 1) at u = 0.5 it
    /// gives 0.375 + 0.125 = 0.5.
    /// </summary>
    private static double Coordenada(double u, double p1, double p2)
    {
        var a = 1 - u;
        return 3 * a * a * u * p1 + 3 * a * u * u * p2 + u * u * u;
    }

    private static double Derivada(double u, double p1, double p2)
    {
        // The derivative in u of Coordenada, used as Newton's slope.
        var a = 1 - u;
        return 3 * a * a * p1 + 6 * a * u * (p2 - p1) + 3 * u * u * (1 - p2);
    }

    /// <summary>cubic-bezier(0.12, 0.85, 0.25, 1).</summary>
    public static CurvaDoArrasto Entrada { get; } = new(0.12, 0.85, 0.25, 1.0);

    /// <summary>cubic-bezier(0.5, 0, 0.2, 1).</summary>
    public static CurvaDoArrasto Voo { get; } = new(0.5, 0, 0.2, 1.0);

    /// <summary>cubic-bezier(0.25, 0.1, 0.25, 1).</summary>
    public static CurvaDoArrasto Padrao { get; } = new(0.25, 0.1, 0.25, 1.0);

    /// <summary>cubic-bezier(0, 0, 0.58, 1).</summary>
    public static CurvaDoArrasto Saida { get; } = new(0, 0, 0.58, 1.0);

    /// <summary>linear.</summary>
    public static CurvaDoArrasto Linear { get; } = new(0, 0, 1, 1);
}
