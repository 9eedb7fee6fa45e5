using AlteTor.Contracts.Design;
using AlteTor.Session;
using AlteTor.Stage;
using Type = AlteTor.Contracts.Design.Tokens.Type;

namespace AlteTor.App.Theming;

/// <summary>
/// Everything that turns the design language into measures: density, scale, the motion
/// and contrast toggles, and the quality tier and density adjustment that arrive with
/// client settings.
/// </summary>
public sealed record ThemeOptions(
    Density Density = Density.Comfortable,
    double Scale = 1d,
    bool ReducedMotion = false,
    ColorVision ColorVision = ColorVision.Default,
    bool ReduceTransparency = false,
    QualityTier Tier = QualityTier.Medium,
    DensityAdjustment Adjustment = DensityAdjustment.Standard)
{
    /// <summary>The theme a settings value asks for, over the platform's own reduced-motion answer.</summary>
    public static ThemeOptions From(
        ClientSettings settings,
        Density density,
        bool systemReducedMotion)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Arguments follow the record's order: the density argument becomes Density, while
        // settings.Density becomes the adjustment. A null ReducedMotion setting defers to the
        // platform, but an explicit false overrides a platform true.
        return new(
            density,
            settings.UiScale,
            settings.ReducedMotion ?? systemReducedMotion,
            settings.ColorVision,
            settings.ReduceTransparency,
            settings.Tier,
            settings.Density);
    }
}

/// <summary>
/// One resolved theme — the measures every surface takes from its options.
/// </summary>
/// <remarks>
/// Sizes that are fixed by design, not by density, never move: the 24 dp hit target, the
/// 12 dp text floor, the smallest icon token, and the 2 px focus ring.
/// </remarks>
public sealed class ThemeSpec
{
    /// <summary>The 24 dp hit target, untouched by density.</summary>
    public const int MinimumHitTarget = 24;

    /// <summary>The 12 dp text floor.</summary>
    public const int MinimumTextSize = 12;

    /// <summary>The smallest icon designed — the 16-token glyphs.</summary>
    public const int SmallestIcon = 16;

    /// <summary>The 2 px focus ring.</summary>
    public const int FocusRingWidth = 2;

    /// <summary>
    /// Private, so every spec comes through For and its Scale is already clamped.
    /// </summary>
    ThemeSpec(ThemeOptions options)
    {
        Options = options;
    }

    /// <summary>The options this spec resolved.</summary>
    public ThemeOptions Options { get; }

    /// <summary>Resolves <paramref name="options"/>, clamping the scale to the 80%–200% pick.</summary>
    public static ThemeSpec For(ThemeOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // A non-finite scale falls back to 1; otherwise 2.5 becomes 2 and 0.5 becomes 0.8.
        var scale = double.IsFinite(options.Scale) ? Math.Clamp(options.Scale, 0.8, 2) : 1;
        // The with-expression copies every other option unchanged.
        return new(options with { Scale = scale });
    }

    /// <summary>The spec each type token declares — sizes and weights live with the tokens.</summary>
    public static TokenType Token(TextStyle style) => style switch
    {
        TextStyle.Display => Type.Display,
        TextStyle.Title => Type.Title,
        TextStyle.Heading => Type.Heading,
        TextStyle.Body => Type.Body,
        TextStyle.Label => Type.Label,
        TextStyle.Mono => Type.Mono,
        TextStyle.Caption => Type.Caption,
        _ => throw new ArgumentOutOfRangeException(nameof(style), style, null),
    };

    /// <summary>Compact drops one point of size above the 12 dp floor; Comfortable keeps the declared size.</summary>
    public int FontSize(TextStyle style) =>
        Math.Max(Token(style).Size - (Options.Density == Density.Compact ? 1 : 0), MinimumTextSize);

    /// <summary>The density's step of an 8 dp rhythm point — 6 Compact, 8 Comfortable.</summary>
    public int Space(int token)
    {
        var (multiplier, _) = Adjusted;
        // Token 8 gives 8 × 0.75 × 1.25 = 7.5 → 8 at Compact Looser, and 8 × 0.8 = 6.4 → 6 at
        // Comfortable Tighter.
        return Whole(token * (Options.Density == Density.Compact ? 0.75 : 1d) * multiplier);
    }

    /// <summary>The height of a control over its text — 28 Compact, 32 Comfortable.</summary>
    public int ControlHeight
    {
        get
        {
            var (_, padding) = Adjusted;
            // The hit-target floor is only reached at Compact Tighter, where 28 − 4 = 24;
            // Comfortable Looser gives 36.
            return Math.Max((Options.Density == Density.Compact ? 28 : 32) + padding, MinimumHitTarget);
        }
    }

    /// <summary>The density's step of icon padding inside an icon-only control.</summary>
    public int IconButtonPadding => Math.Max(Space(4), 4);

    /// <summary>
    /// Standard and any unlisted value change nothing; the multiplier scales spacing only, and the
    /// padding only moves control height.
    /// </summary>
    private (double Multiplier, int Padding) Adjusted => Options.Adjustment switch
    {
        DensityAdjustment.Looser => (1.25, 4),
        DensityAdjustment.Tighter => (0.8, -4),
        _ => (1, 0),
    };

    /// <summary>A duration in seconds for <paramref name="milliseconds"/>; zero once motion is reduced.</summary>
    public double Duration(int milliseconds) => Options.ReducedMotion ? 0d : milliseconds / 1000d;

    /// <summary>Whole logical pixels — a half rounds away from zero, so layout snaps to the pixel grid.</summary>
    private static int Whole(double logicalPixels) =>
        (int)Math.Round(logicalPixels, MidpointRounding.AwayFromZero);
}
