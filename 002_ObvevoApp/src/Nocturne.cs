/*
 * Holds the dark theme's design tokens as static values: color ramps and named colors, each paired
 * with a frozen brush, plus numeric constants for motion, radii, spacing, touch heights,
 * typography and a few visual heights. Colors and brushes are static readonly because they are
 * built at type initialization, while the numbers are const and get copied into any code that
 * reads them. NocturneResources republishes part of this set under string keys for markup.
 */
using Avalonia.Media;

namespace Obvevo.App;

public static class Nocturne
{
    /// <summary>
    /// Nine steps, S100 lightest to S900 darkest: each of the red, green and blue channels falls at
    /// every step, e.g. red goes 0xf3, 0xe4, 0xcf and on down to 0x29.
    /// </summary>
    public static class Neutral
    {
        public static readonly Color S100 = Color.FromRgb(0xf3, 0xf5, 0xfe);
        /// <summary>
        /// Each Color has a Brush twin built from it; ToImmutable gives a brush whose color can't
        /// be changed afterwards, so one static instance can be shared by every control that uses
        /// it.
        /// </summary>
        public static readonly IBrush S100Brush = new SolidColorBrush(S100).ToImmutable();
        public static readonly Color S200 = Color.FromRgb(0xe4, 0xe7, 0xf5);
        public static readonly IBrush S200Brush = new SolidColorBrush(S200).ToImmutable();
        public static readonly Color S300 = Color.FromRgb(0xcf, 0xd3, 0xe5);
        public static readonly IBrush S300Brush = new SolidColorBrush(S300).ToImmutable();
        public static readonly Color S400 = Color.FromRgb(0xb2, 0xb6, 0xca);
        public static readonly IBrush S400Brush = new SolidColorBrush(S400).ToImmutable();
        public static readonly Color S500 = Color.FromRgb(0x93, 0x97, 0xab);
        public static readonly IBrush S500Brush = new SolidColorBrush(S500).ToImmutable();
        public static readonly Color S600 = Color.FromRgb(0x75, 0x79, 0x8c);
        public static readonly IBrush S600Brush = new SolidColorBrush(S600).ToImmutable();
        public static readonly Color S700 = Color.FromRgb(0x59, 0x5d, 0x6c);
        public static readonly IBrush S700Brush = new SolidColorBrush(S700).ToImmutable();
        public static readonly Color S800 = Color.FromRgb(0x3f, 0x42, 0x4d);
        public static readonly IBrush S800Brush = new SolidColorBrush(S800).ToImmutable();
        public static readonly Color S900 = Color.FromRgb(0x29, 0x2b, 0x31);
        public static readonly IBrush S900Brush = new SolidColorBrush(S900).ToImmutable();
    }

    /// <summary>
    /// Same nine-step layout and falling channels as Neutral, from 0xf5/0xf4/0xff at S100 to
    /// 0x2b/0x27/0x41 at S900.
    /// </summary>
    public static class Accent
    {
        public static readonly Color S100 = Color.FromRgb(0xf5, 0xf4, 0xff);
        public static readonly IBrush S100Brush = new SolidColorBrush(S100).ToImmutable();
        public static readonly Color S200 = Color.FromRgb(0xe7, 0xe5, 0xfe);
        public static readonly IBrush S200Brush = new SolidColorBrush(S200).ToImmutable();
        public static readonly Color S300 = Color.FromRgb(0xd2, 0xce, 0xfd);
        public static readonly IBrush S300Brush = new SolidColorBrush(S300).ToImmutable();
        public static readonly Color S400 = Color.FromRgb(0xb5, 0xab, 0xfc);
        public static readonly IBrush S400Brush = new SolidColorBrush(S400).ToImmutable();
        public static readonly Color S500 = Color.FromRgb(0x96, 0x8a, 0xe0);
        public static readonly IBrush S500Brush = new SolidColorBrush(S500).ToImmutable();
        public static readonly Color S600 = Color.FromRgb(0x79, 0x6c, 0xbf);
        public static readonly IBrush S600Brush = new SolidColorBrush(S600).ToImmutable();
        public static readonly Color S700 = Color.FromRgb(0x5d, 0x52, 0x94);
        public static readonly IBrush S700Brush = new SolidColorBrush(S700).ToImmutable();
        public static readonly Color S800 = Color.FromRgb(0x42, 0x3a, 0x6a);
        public static readonly IBrush S800Brush = new SolidColorBrush(S800).ToImmutable();
        public static readonly Color S900 = Color.FromRgb(0x2b, 0x27, 0x41);
        public static readonly IBrush S900Brush = new SolidColorBrush(S900).ToImmutable();
    }

    /// <summary>
    /// Ordered darkest to lightest as declared: every channel rises from Scrim (0x0c, 0x0d, 0x14)
    /// through Background, TabBar and Raised to Surface (0x23, 0x25, 0x32).
    /// </summary>
    public static class Surfaces
    {
        public static readonly Color Scrim = Color.FromRgb(0x0c, 0x0d, 0x14);
        public static readonly IBrush ScrimBrush = new SolidColorBrush(Scrim).ToImmutable();
        public static readonly Color Background = Color.FromRgb(0x16, 0x18, 0x26);
        public static readonly IBrush BackgroundBrush = new SolidColorBrush(Background).ToImmutable();
        public static readonly Color TabBar = Color.FromRgb(0x1a, 0x1c, 0x28);
        public static readonly IBrush TabBarBrush = new SolidColorBrush(TabBar).ToImmutable();
        public static readonly Color Raised = Color.FromRgb(0x1b, 0x1d, 0x2b);
        public static readonly IBrush RaisedBrush = new SolidColorBrush(Raised).ToImmutable();
        public static readonly Color Surface = Color.FromRgb(0x23, 0x25, 0x32);
        public static readonly IBrush SurfaceBrush = new SolidColorBrush(Surface).ToImmutable();
    }

    public static class Semantic
    {
        public static readonly Color Positive = Color.FromRgb(0x7e, 0xe0, 0xa8);
        public static readonly IBrush PositiveBrush = new SolidColorBrush(Positive).ToImmutable();
        public static readonly Color Negative = Color.FromRgb(0xe0, 0x8a, 0x8a);
        public static readonly IBrush NegativeBrush = new SolidColorBrush(Negative).ToImmutable();
        public static readonly Color Warning = Color.FromRgb(0xe0, 0xa4, 0x8a);
        public static readonly IBrush WarningBrush = new SolidColorBrush(Warning).ToImmutable();
        /// <summary>
        /// The only dark entry in this class, at the level of Surfaces rather than of the light
        /// Positive, Negative and Warning tones.
        /// </summary>
        public static readonly Color WarningSurface = Color.FromRgb(0x2a, 0x21, 0x30);
        public static readonly IBrush WarningSurfaceBrush = new SolidColorBrush(WarningSurface).ToImmutable();
    }

    /// <summary>
    /// Primary is lighter than every Neutral step; the other three repeat Neutral values exactly
    /// (Secondary is S400, Tertiary S500, Faint S600). They are separate literals, so editing a
    /// Neutral step leaves the matching Text color unchanged.
    /// </summary>
    public static class Text
    {
        public static readonly Color Primary = Color.FromRgb(0xe9, 0xe9, 0xed);
        public static readonly IBrush PrimaryBrush = new SolidColorBrush(Primary).ToImmutable();
        public static readonly Color Secondary = Color.FromRgb(0xb2, 0xb6, 0xca);
        public static readonly IBrush SecondaryBrush = new SolidColorBrush(Secondary).ToImmutable();
        public static readonly Color Tertiary = Color.FromRgb(0x93, 0x97, 0xab);
        public static readonly IBrush TertiaryBrush = new SolidColorBrush(Tertiary).ToImmutable();
        public static readonly Color Faint = Color.FromRgb(0x75, 0x79, 0x8c);
        public static readonly IBrush FaintBrush = new SolidColorBrush(Faint).ToImmutable();
    }

    /// <summary>
    /// Durations in milliseconds as double; TimeSpan.FromMilliseconds(NavigationMs) gives a 0.22 s
    /// span.
    /// </summary>
    public static class Motion
    {
        // Troca de aba, barra de abas, toast, envio criado, progresso do envio,
        // fechar seção: 220 ms saída e entrada (DESIGN.md §3).
        public const double NavigationMs = 220;

        // Loop infinito do feixe de escaneamento no cartão pareado (DESIGN.md §5).
        public const double ScanMs = 2400;

        // Loop infinito do pareamento no modo padrão (DESIGN.md §5).
        public const double PairingWaveMs = 2800;

        // Ponto de progresso ao vivo no status do cartão (DESIGN.md §5).
        public const double LivePulseMs = 1600;

        // Reservado para indicação ativa de progresso indeterminado, nunca
        // para vazio (DESIGN.md §7).
        public const double PulseMs = 2000;
    }

    /// <summary>
    /// Corner radii in device-independent units; NocturneResources wraps Md, Lg and Icon in
    /// CornerRadius for markup.
    /// </summary>
    public static class Radius
    {
        public const double Sm = 4;
        public const double Md = 8;
        public const double Lg = 14;
        public const double Icon = 12;
        public const double Sheet = 26;
        /// <summary>
        /// 99 is well above half of every height in Touch and VisualHeight (the tallest, 52, has
        /// half 26), so it asks for fully rounded ends on those controls.
        /// </summary>
        public const double Pill = 99;
    }

    /// <summary>
    /// Each step is its index times 2.8: S3 = 3 × 2.8 = 8.4, S8 = 8 × 2.8 = 22.4; only the
    /// multipliers 1, 2, 3, 4, 6 and 8 have a name.
    /// </summary>
    public static class Space
    {
        public const double S1 = 2.8;
        public const double S2 = 5.6;
        public const double S3 = 8.4;
        public const double S4 = 11.2;
        public const double S6 = 16.8;
        public const double S8 = 22.4;
    }

    /// <summary>
    /// Heights of the touchable area, which can exceed what is drawn: Touch.Chip is 44 while
    /// VisualHeight.Chip is 34. Tab matches PrimaryButton at 52, and Chip matches ListRow at 44.
    /// </summary>
    public static class Touch
    {
        public const double PrimaryButton = 52;
        public const double SecondaryButton = 48;
        public const double ListRow = 44;
        public const double Chip = 44;
        public const double Tab = 52;
    }

    public static class Typography
    {
        /// <summary>
        /// Both families are comma-separated fallback lists in CSS syntax, with Inter quoted in
        /// Family; Program registers Inter through WithInterFont.
        /// </summary>
        public const string Family = "\"Inter\", system-ui, sans-serif";

        public const string Mono = "ui-monospace, SFMono-Regular, Menlo, monospace";

        public const double ScreenTitleSize = 22;

        /// <summary>
        /// Weights use the 100–900 scale, where Avalonia's FontWeight names 300 Light, 400 Normal
        /// and 500 Medium, so a cast such as (FontWeight)ScreenTitleWeight works.
        /// </summary>
        public const int ScreenTitleWeight = 500;

        public const double CardTitleSize = 15;

        public const int CardTitleWeight = 500;

        public const double BodySize = 13.5;

        public const int BodyWeight = 400;

        public const double MetaSize = 11.5;

        public const int MetaWeight = 400;

        public const double SectionLabelSize = 10.5;

        public const int SectionLabelWeight = 400;

        // Exibição do pairing hero (roadmap/figma/03-abas-paridade.md).
        public const double DisplaySize = 46;

        public const int DisplayWeight = 300;

        // Código de pareamento: monoespaçada (hero e help-line), maior que o corpo.
        public const double CodeSize = 34;

        public const int CodeWeight = 500;
    }

    /// <summary>
    /// Alturas visuais cujo valor já bate ao pixel na especificação sem
    /// depender de arredondamento. Base 100%, ganho de DPI integral.
    /// Alturas que exigem arredondamento decidem no site de uso
    /// (roadmap/app-desktop-nativo.md), nunca neste arquivo.
    /// </summary>
    public static class VisualHeight
    {
        /// <summary>
        /// At 100% these draw 34, 22 and 26 pixels; at 200% they double to 68, 44 and 52, still
        /// whole, while a fractional gain such as 125% would turn 34 into 42.5.
        /// </summary>
        public const double Chip = 34;

        public const double SelectionDot = 22;

        public const double SwitchTrack = 26;
    }
}
