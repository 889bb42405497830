/*
 * A ResourceDictionary filled in its constructor with part of the Nocturne tokens under string
 * keys, so markup that merges it can look them up by name.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Obvevo.App;

public sealed class NocturneResources : ResourceDictionary
{
    public NocturneResources()
    {
        // Brushes are the same immutable instances Nocturne holds, so every lookup shares one
        // object; a key used in markup must match these strings exactly or the lookup fails.
        this["TextPrimary"] = Nocturne.Text.PrimaryBrush;
        this["TextSecondary"] = Nocturne.Text.SecondaryBrush;
        this["TextTertiary"] = Nocturne.Text.TertiaryBrush;
        this["TextFaint"] = Nocturne.Text.FaintBrush;

        this["SurfaceScrim"] = Nocturne.Surfaces.ScrimBrush;
        this["SurfaceBackground"] = Nocturne.Surfaces.BackgroundBrush;
        this["SurfaceRaised"] = Nocturne.Surfaces.RaisedBrush;
        this["SurfaceSurface"] = Nocturne.Surfaces.SurfaceBrush;

        this["AccentS300"] = Nocturne.Accent.S300Brush;
        this["AccentS400"] = Nocturne.Accent.S400Brush;
        this["AccentS500"] = Nocturne.Accent.S500Brush;
        this["AccentS700"] = Nocturne.Accent.S700Brush;
        this["AccentS900"] = Nocturne.Accent.S900Brush;

        this["NeutralS700"] = Nocturne.Neutral.S700Brush;
        this["NeutralS800"] = Nocturne.Neutral.S800Brush;
        this["NeutralS900"] = Nocturne.Neutral.S900Brush;

        this["Positive"] = Nocturne.Semantic.PositiveBrush;
        this["Negative"] = Nocturne.Semantic.NegativeBrush;
        this["Warning"] = Nocturne.Semantic.WarningBrush;
        this["WarningSurface"] = Nocturne.Semantic.WarningSurfaceBrush;

        // Sizes go in as plain doubles; weights, spacing and touch heights get no key here.
        this["ScreenTitleSize"] = Nocturne.Typography.ScreenTitleSize;
        this["CardTitleSize"] = Nocturne.Typography.CardTitleSize;
        this["BodySize"] = Nocturne.Typography.BodySize;
        this["MetaSize"] = Nocturne.Typography.MetaSize;
        this["SectionLabelSize"] = Nocturne.Typography.SectionLabelSize;

        // Radii are wrapped in CornerRadius with the same value on all four corners, so the
        // resource already has the type a CornerRadius property takes.
        this["RadiusMd"] = new CornerRadius(Nocturne.Radius.Md);
        this["RadiusLg"] = new CornerRadius(Nocturne.Radius.Lg);
        this["RadiusIcon"] = new CornerRadius(Nocturne.Radius.Icon);
    }
}
