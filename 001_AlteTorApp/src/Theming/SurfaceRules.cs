using AlteTor.Workspace;

namespace AlteTor.App.Theming;

/// <summary>
/// One look per surface: its kind and its fill.
/// </summary>
public readonly record struct SurfaceLook(SurfaceKind Kind, Rgba Fill);

/// <summary>The rules that decide a surface's look and the one soft edge a zone gets.</summary>
public static class SurfaceRules
{
    /// <summary>How wide the soft edge lays its strips against the stage.</summary>
    public const double ScrimWidth = 24d;

    /// <summary>
    /// Whether a flagship surface may take a backdrop blur — false on the lowest tier and
    /// under Reduce Transparency.
    /// </summary>
    public static bool BlurAllowed(ThemeOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Either Reduce Transparency or the Low tier on its own is enough to refuse blur.
        return !options.ReduceTransparency && options.Tier != AlteTor.Stage.QualityTier.Low;
    }

    /// <summary>
    /// The look a surface takes. Plates are always <see cref="SurfaceKind.Opaque"/> at
    /// full alpha — the rule that keeps text and chart marks off a translucent backing.
    /// Glass keeps the fill as it is when blur is allowed; otherwise the surface is opaque
    /// at full alpha.
    /// </summary>
    public static SurfaceLook Look(SurfaceLayer layer, bool blurAllowed, bool solidBody = false)
    {
        // Only the glass look keeps this fill's own alpha; every opaque result forces it to 1.
        var fill = Palette.Default.SurfaceOverStage;
        // A plate stays opaque even when blur is allowed, and solidBody forces opaque on any
        // layer.
        return blurAllowed && !solidBody && layer != SurfaceLayer.Plate
            ? new(SurfaceKind.Glass, fill)
            : new(SurfaceKind.Opaque, fill.WithAlpha(1));
    }

    /// <summary>The colour of the soft edge: the surface fill at 60% alpha.</summary>
    public static Rgba ScrimEdge => Palette.Default.SurfaceOverStage.WithAlpha(0.6);

    /// <summary>The strip a zone's soft edge lays against the stage, on <paramref name="side"/>.</summary>
    public static LogicalRect ScrimOf(ZoneSide side, LogicalRect zone) => side switch
    {
        ZoneSide.Right => new LogicalRect(zone.Right, zone.Y, ScrimWidth, zone.Height),
        ZoneSide.Left => new LogicalRect(zone.X - ScrimWidth, zone.Y, ScrimWidth, zone.Height),
        ZoneSide.Bottom => new LogicalRect(zone.X, zone.Bottom, zone.Width, ScrimWidth),
        _ => new LogicalRect(zone.X, zone.Y - ScrimWidth, zone.Width, ScrimWidth),
    };
}
