using AlteTor.Contracts.Design;
using AlteTor.Contracts.Design.Tokens;

namespace AlteTor.App.Theming;

/// <summary>
/// One combination the design draws text or a control boundary across, and the backing it is drawn
/// over: the strongest stage, the darkest panel, or a state colour over them, at exactly the opacity
/// the styles and the tokens state (SPEC-025 §Defects 3, 063 §Acceptance 4, §Contrast gate).
/// </summary>
/// <remarks>
/// <para>
/// A pair is compared only with the state the item is in: hover lifts only the foreground and focus
/// only the ring, so neither moves the backing, and a backing a state does move is a backing of its
/// own.
/// </para>
/// </remarks>
public readonly record struct ContrastPair(
    string Name,
    Rgba Foreground,
    Rgba Background,
    ContrastUse Use,
    bool OverStage);

/// <summary>
/// The colours a theme draws with, named as the design names them: the tokens and the combinations
/// the styles fix on top of them, the worst case spelled out, and the two vision variants the
/// semantic colours are re-drawn for — only the semantic colours are, the accent is one everywhere.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="Pairs"/> is what the contrast gate (SPEC-025 §Defects 3, 061 §Acceptance 7) measures:
/// every draw sits on one backing, and a state that lifts the backing lifts the colour with it, so
/// the worst case of every pair is the strongest backing it is drawn over.
/// </para>
/// </remarks>
public sealed class Palette
{
    /// <summary>12 % of the accent a control's quiet natural state lays over its panel</summary>
    public const double SecondaryButtonAlpha = 0.12;

    /// <summary>14 % of the negative colour a destructive control lays over its panel</summary>
    public const double DangerButtonAlpha = 0.14;

    /// <summary>22 % of an item's own colour laid over its surface — a highlighted menu row or a
    /// selected control (provider-image-menu 3)</summary>
    public const double HighlightAlpha = 0.22;

    /// <summary>10 % of the accent a quiet tag lays over its surface</summary>
    public const double TagFillAlpha = 0.1;

    /// <summary>Remembers the variant the semantic colours were drawn for, and draws every pair once.</summary>
    private Palette(ColorVision vision)
    {
        Vision = vision;
        // Only ColorBlindSafe redraws the colours; every other vision value takes the default
        // positive and negative. All other colours are the same in both variants.
        var colorBlindSafe = vision is ColorVision.ColorBlindSafe;
        Positive = Rgba.From(colorBlindSafe ? Color.PosColorBlind : Color.Pos);
        Negative = Rgba.From(colorBlindSafe ? Color.NegColorBlind : Color.Neg);
        // This comes last because the pairs read Positive and Negative, which must already be set.
        // Every other colour is computed afresh from its token on each read.
        Pairs = PairsOf(this);
    }

    /// <summary>The lightest stage a surface can be drawn over: white.</summary>
    public static Rgba WorstCaseStage => Rgba.From(Color.White);

    /// <summary>The variant chosen with the remote's appearance, and the one every control follows for its life (SPEC-025 §Defects 6).</summary>
    public ColorVision Vision { get; }

    /// <summary>--bg on every view: surface, control surface and stage-centre gradient agree to a channel</summary>
    public Rgba Background => Rgba.From(Color.Bg);

    /// <summary>--panel, the surface behind prose and owner metadata where no media is</summary>
    public Rgba Surface => Rgba.From(Color.Panel);

    /// <summary>--panel-on-stage, the surface behind lists, path labels, editors and control rows</summary>
    public Rgba SurfaceOverStage => Rgba.From(Color.PanelOverStage);

    /// <summary>--fg, the primary text on every backing</summary>
    public Rgba Text => Rgba.From(Color.Fg);

    /// <summary>--fg2, the secondary text on every backing</summary>
    public Rgba TextSecondary => Rgba.From(Color.Fg2);

    /// <summary>--fg3, the muted text on every backing</summary>
    public Rgba TextMuted => Rgba.From(Color.Fg3);

    /// <summary>--accent: selection, focus, every primary button (067 §Acceptance 4)</summary>
    public Rgba Accent => Rgba.From(Color.Accent);

    /// <summary>On the accent</summary>
    public Rgba OnAccent => Rgba.From(Color.Ink);

    /// <summary>--info</summary>
    public Rgba Info => Rgba.From(Color.Cyan);

    /// <summary>--warn, the administrator band's field and its controls</summary>
    public Rgba Warning => Rgba.From(Color.Amber);

    /// <summary>--band-bg</summary>
    public Rgba AdminBand => Warning;

    /// <summary>On the administrator band</summary>
    public Rgba OnAdminBand => Rgba.From(Color.Ink);

    /// <summary>--pos / --pos-blind by vision</summary>
    public Rgba Positive { get; }

    /// <summary>--neg / --neg-blind by vision</summary>
    public Rgba Negative { get; }

    /// <summary>--line</summary>
    public Rgba Line => Rgba.From(Color.Line);

    /// <summary>--line2</summary>
    public Rgba LineStrong => Rgba.From(Color.Line2);

    /// <summary>
    /// Every visible control carries the accent somewhere — its ring, its quiet fill, or its
    /// natural boundary — so a control's natural boundary is the accent at 70 %.
    /// </summary>
    public Rgba ControlBorder => Accent.WithAlpha(0.7);

    /// <summary>A control's quiet natural state: the accent at 12 % over a panel over the stage (SPEC-025 §Defects 16)</summary>
    public Rgba SecondaryButton => Layer(Accent.WithAlpha(SecondaryButtonAlpha), SurfaceOverStage);

    /// <summary>Destructive, used once per settings group and confirmed before it fires (SPEC-025 §Defects 13)</summary>
    public Rgba DangerButton => Layer(Negative.WithAlpha(DangerButtonAlpha), SurfaceOverStage);

    /// <summary>A highlighted menu row and a selected control: the item's own colour at 22 % over its surface (provider-image-menu 3)</summary>
    public Rgba Highlight => Accent.WithAlpha(HighlightAlpha).Over(SurfaceOverStage.WithAlpha(1));

    /// <summary>A quiet tag: the accent at 10 % over the surface it sits in</summary>
    public Rgba TagFill => Layer(Accent.WithAlpha(TagFillAlpha), SurfaceOverStage);

    /// <summary>Every combination the design draws text or a control boundary across, the backing taken at full opacity</summary>
    public IReadOnlyList<ContrastPair> Pairs { get; }

    /// <summary>The palette for a remote's appearance, read afresh for every view a settings replacement changes (SPEC-025 §Defects 6).</summary>
    public static Palette For(ColorVision vision) => vision is ColorVision.ColorBlindSafe ? ColorBlindSafe : Default;

    /// <summary>A colour layered over another, source over destination.</summary>
    private static Rgba Layer(Rgba top, Rgba under)
    {
        // This is source-over with straight, not premultiplied, alpha: the sum is divided by the
        // result's alpha so the channels come back unpremultiplied. Over an opaque panel the alpha
        // is always 1, e.g. the accent at 0.12 gives alpha = 0.12 + 1 × 0.88 = 1 and each channel
        // = 0.12 × accent + 0.88 × panel. Over a panel at 0.9 the alpha is 0.12 + 0.9 × 0.88 =
        // 0.912.
        var alpha = top.A + under.A * (1 - top.A);
        return new Rgba(
            (top.R * top.A + under.R * under.A * (1 - top.A)) / alpha,
            (top.G * top.A + under.G * under.A * (1 - top.A)) / alpha,
            (top.B * top.A + under.B * under.A * (1 - top.A)) / alpha,
            alpha);
    }

    /// <summary>
    /// OverStage is true exactly where the backing is drawn over the stage: the panel over the
    /// stage, or a fill layered on it. The two palettes yield lists that differ only where Positive
    /// or Negative enters, including the danger button's fill, because nothing else depends on the
    /// vision.
    /// </summary>
    private static ContrastPair[] PairsOf(Palette p) =>
    [
        // --- text on a backing (SPEC-025 §Defects 3) ---
        new("text on the background", p.Text, p.Background, ContrastUse.Text, false),
        new("secondary text on the background", p.TextSecondary, p.Background, ContrastUse.Text, false),
        new("muted text on the background", p.TextMuted, p.Background, ContrastUse.Text, false),
        new("accent text on the background", p.Accent, p.Background, ContrastUse.Text, false),
        new("text on a panel", p.Text, p.Surface, ContrastUse.Text, false),
        new("secondary text on a panel", p.TextSecondary, p.Surface, ContrastUse.Text, false),
        new("muted text on a panel", p.TextMuted, p.Surface, ContrastUse.Text, false),
        new("text on a panel over the stage", p.Text, p.SurfaceOverStage, ContrastUse.Text, true),
        new("secondary text on a panel over the stage", p.TextSecondary, p.SurfaceOverStage, ContrastUse.Text, true),
        new("muted text on a panel over the stage", p.TextMuted, p.SurfaceOverStage, ContrastUse.Text, true),
        new("accent text on a panel over the stage", p.Accent, p.SurfaceOverStage, ContrastUse.Text, true),
        new("text on the accent (primary button)", p.OnAccent, p.Accent, ContrastUse.Text, false),
        new("text on the admin band", p.OnAdminBand, p.AdminBand, ContrastUse.Text, false),
        new("negative text on a panel over the stage", p.Negative, p.SurfaceOverStage, ContrastUse.Text, true),
        new("positive text on a panel over the stage", p.Positive, p.SurfaceOverStage, ContrastUse.Text, true),
        new("warning text on a panel over the stage", p.Warning, p.SurfaceOverStage, ContrastUse.Text, true),
        new("information text on a panel over the stage", p.Info, p.SurfaceOverStage, ContrastUse.Text, true),

        // --- a control's boundary on any backing a state leaves, over the widest one
        //     (SPEC-025 §Defects 3, 063 §Acceptance 4) ---
        new("input boundary on a panel over the stage", p.TextMuted, p.SurfaceOverStage, ContrastUse.UiPart, true),
        new("focus ring on a panel over the stage", p.Accent, p.SurfaceOverStage, ContrastUse.UiPart, true),
        new("button border on a panel over the stage", p.ControlBorder, p.SurfaceOverStage, ContrastUse.UiPart, true),
        new("button border on the background", p.ControlBorder, p.Background, ContrastUse.UiPart, false),
        new("focus ring on the background", p.Accent, p.Background, ContrastUse.UiPart, false),

        // --- a control's fill and the state colours laid over it ---
        new("text on a secondary button over the stage", p.Text, p.SecondaryButton, ContrastUse.Text, true),
        new("text on a danger button over the stage", p.Text, p.DangerButton, ContrastUse.Text, true),
        new("text on a highlighted menu item", p.Text, p.Highlight, ContrastUse.Text, false),
        new("tag text on a tag over the stage", p.TextSecondary, p.TagFill, ContrastUse.Text, true),

        // --- the only glyphs drawn over the stage (SPEC-022 §Default provider image fail-safe) ---
        new("selected control on a panel over the stage", p.Accent, p.SurfaceOverStage, ContrastUse.UiPart, true),
        new("error boundary on a panel over the stage", p.Negative, p.SurfaceOverStage, ContrastUse.UiPart, true),
    ];

    /// <summary>The default variants (SPEC-025 §Defects 6).</summary>
    public static Palette Default { get; } = new(ColorVision.Default);

    /// <summary>The Colour-Blind Safe variants (SPEC-025 §Defects 6).</summary>
    public static Palette ColorBlindSafe { get; } = new(ColorVision.ColorBlindSafe);
}

/// <summary>One sRGB colour at a chosen opacity; the channels are 0..1 (061 §Acceptance 7).</summary>
public readonly record struct Rgba(double R, double G, double B, double A = 1)
{
    /// <summary>From a token constant, its own channels read as 0..1 and its opacity where the design states one; held opaque it is the hexadecimal exactly.</summary>
    public static Rgba From(TokenColor color) => new(color.R / 255.0, color.G / 255.0, color.B / 255.0, color.A);

    /// <summary>The same colour at the opacity the styles draw it at.</summary>
    public Rgba WithAlpha(double alpha) => this with { A = alpha };

    /// <summary>This colour layered over an opaque one, as the compositor draws it.</summary>
    public Rgba Over(Rgba background) =>
        new(R * A + background.R * (1 - A), G * A + background.G * (1 - A), B * A + background.B * (1 - A), 1);

    /// <summary>WCAG relative luminance of a colour this opaque (SPEC-025 §Defects 3) — the backing it is drawn across.</summary>
    public double RelativeLuminance => 0.2126 * Linear(R) + 0.7152 * Linear(G) + 0.0722 * Linear(B);

    /// <summary>WCAG contrast ratio between two colours at least this opaque.</summary>
    public static double Contrast(Rgba a, Rgba b)
    {
        // Relative luminance reads R, G and B only, so a colour's A plays no part in the ratio. A
        // translucent colour counts as drawn only after it has been composited with Layer or Over.
        var (light, dark) = a.RelativeLuminance > b.RelativeLuminance
            ? (a.RelativeLuminance, b.RelativeLuminance)
            : (b.RelativeLuminance, a.RelativeLuminance);
        // The lighter luminance always goes on top, so the argument order does not matter. The
        // result runs from 1 to 21: white against black gives (1 + 0.05) / (0 + 0.05) = 21, and a
        // colour against itself gives 1.
        return (light + 0.05) / (dark + 0.05);
    }

    /// <summary>
    /// This is the sRGB transfer curve, which takes a 0..1 channel to linear light. Below the
    /// threshold it is a straight line, e.g. 0.02 → 0.02 / 12.92 ≈ 0.00155. Above it, the power
    /// curve applies, e.g. 0.5 → (0.555 / 1.055)^2.4 ≈ 0.214.
    /// </summary>
    private static double Linear(double channel) =>
        channel <= 0.04045 ? channel / 12.92 : Math.Pow((channel + 0.055) / 1.055, 2.4);
}
