using System;
using System.Linq;
using Obvevo.Core.Protocol;
using Avalonia.Media;

namespace Obvevo.App.Arrasto;

/// <summary>
/// Pincéis a partir das cores do protocolo (<see cref="CoresDaBorda"/>).
/// Só aqui o app sabe pintar: o protocolo diz o RGB, o desenho acha o pincel.
/// </summary>
public static class CoresNaTela
{
    // Um pincel imutável por cor, criado uma vez só; Pinceis[(int)cor] dá o
    // pincel daquela cor.
    private static readonly IBrush[] Pinceis = CoresDaBorda.Todas
        .Select(cor => (IBrush)new SolidColorBrush(Cor(cor)).ToImmutable())
        .ToArray();

    public static Color Cor(CorDaBorda cor)
    {
        var (r, g, b) = CoresDaBorda.Rgb(cor);
        return Color.FromRgb(r, g, b);
    }

    /// <summary>
    /// A value outside the table falls back to the first brush instead of throwing.
    /// </summary>
    public static IBrush Pincel(CorDaBorda cor) =>
        (int)cor >= 0 && (int)cor < Pinceis.Length ? Pinceis[(int)cor] : Pinceis[0];

    /// <summary>A mesma cor com transparência (0 a 1).</summary>
    public static Color ComAlfa(Color cor, double alfa) =>
        Color.FromArgb((byte)Math.Round(Math.Clamp(alfa, 0, 1) * 255), cor.R, cor.G, cor.B);
}
