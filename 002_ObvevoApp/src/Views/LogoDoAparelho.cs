using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Obvevo.App.Arrasto;

namespace Obvevo.App.Views;

/// <summary>
/// A marca do sistema do aparelho, desenhada com formas simples numa grade de 24 por 24,
/// centrada no espaço do controle: quatro quadrados (Windows), uma maçã (Apple) ou a cabeça de
/// antenas (Android).
/// </summary>
public sealed class LogoDoAparelho : Control
{
    public static readonly StyledProperty<SistemaDoAparelho> SistemaProperty =
        AvaloniaProperty.Register<LogoDoAparelho, SistemaDoAparelho>(nameof(Sistema));

    /// <summary>
    /// Changing Sistema redraws the control.
    /// </summary>
    static LogoDoAparelho() => AffectsRender<LogoDoAparelho>(SistemaProperty);

    public SistemaDoAparelho Sistema
    {
        get => GetValue(SistemaProperty);
        set => SetValue(SistemaProperty, value);
    }

    public override void Render(DrawingContext contexto)
    {
        // Drawing uses the largest centered square: 48 by 32 gives a side of 32, u of about 1.33,
        // x0 of 8 and y0 of 0.
        var lado = Math.Min(Bounds.Width, Bounds.Height);
        if (lado <= 0) return;
        var u = lado / 24;
        var x0 = (Bounds.Width - lado) / 2;
        var y0 = (Bounds.Height - lado) / 2;
        Point P(double x, double y) => new(x0 + x * u, y0 + y * u);
        var tinta = Nocturne.Text.SecondaryBrush;

        switch (Sistema)
        {
            case SistemaDoAparelho.Windows:
                // Each square is 9.5 units with a 1-unit gap (11.5 to 12.5) and a 2-unit margin on
                // every side.
                foreach (var (x, y) in new[] { (2.0, 2.0), (12.5, 2.0), (2.0, 12.5), (12.5, 12.5) })
                    contexto.DrawRectangle(tinta, null, new Rect(P(x, y), new Size(9.5 * u, 9.5 * u)));
                break;
            case SistemaDoAparelho.Apple:
                contexto.DrawEllipse(tinta, null, P(12, 14.5), 8 * u, 7.5 * u);
                contexto.DrawEllipse(tinta, null, P(14, 4.5), 1.8 * u, 3 * u);
                break;
            // Every value other than Windows and Apple, including Android, draws the head.
            default:
                var cabeca = new StreamGeometry();
                using (var desenho = cabeca.Open())
                {
                    desenho.BeginFigure(P(3, 18), true);
                    // The chord from 3 to 21 equals the diameter for radius 9, so the arc is a
                    // half circle, closed into a half disc.
                    desenho.ArcTo(P(21, 18), new Size(9 * u, 9 * u), 0, false, SweepDirection.Clockwise);
                    desenho.EndFigure(true);
                }
                contexto.DrawGeometry(tinta, null, cabeca);
                var antena = new Pen(tinta, 1.5 * u, lineCap: PenLineCap.Round);
                contexto.DrawLine(antena, P(8, 10.5), P(6, 6.5));
                contexto.DrawLine(antena, P(16, 10.5), P(18, 6.5));
                // The eyes use the surface brush so they look like holes cut in the head.
                contexto.DrawEllipse(Nocturne.Surfaces.SurfaceBrush, null, P(8.5, 14.5), 1.3 * u, 1.3 * u);
                contexto.DrawEllipse(Nocturne.Surfaces.SurfaceBrush, null, P(15.5, 14.5), 1.3 * u, 1.3 * u);
                break;
        }
    }
}
