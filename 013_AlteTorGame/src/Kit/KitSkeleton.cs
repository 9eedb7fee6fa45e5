/*
 * Draws a loading placeholder: a rect filled with the theme's skeleton colour, with a soft white
 * band sweeping left to right once every 1.6 seconds. _Process asks for a redraw each frame only
 * while the control is visible, has no fixed time, and motion is allowed. _Draw works out where
 * the band is from the motion time and draws it as a four-point polygon whose colours fade to
 * clear at its edges.
 */
using AlteTor.Game.Theme;
using AlteTor.Localization;
using Godot;

namespace AlteTor.Game.Kit;

/// One animated neutral slab for loading states: a light band sweeps across it. It fills its own
/// rect; the sweep holds still under reduced motion.
public partial class KitSkeleton : Control
{
    private const double Period = 1.6;
    /// <summary>
    /// Reused on every draw so no arrays are allocated per frame.
    /// </summary>
    private readonly Vector2[] _band = new Vector2[4];
    private readonly Color[] _shade = new Color[4];

    public KitSkeleton()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        KitBindings.BindLocale(this,
            localizer => this.AccessibilityName = localizer.Text(L.Common.Loading));
    }

    /// <summary>
    /// When set, per-frame redraws stop and this time is handed to KitMotion.Time, freezing the
    /// band in place.
    /// </summary>
    public double? FixedTime { get; set; }

    public override void _Process(double delta)
    {
        if (IsVisibleInTree() && FixedTime == null && !KitMotion.Reduced(this)) QueueRedraw();
    }

    public override void _Draw()
    {
        var slab = GetThemeColor(ThemeKeys.Skeleton, ThemeKeys.Palette);
        var boxRect = new Rect2(Vector2.Zero, Size);
        DrawRect(boxRect, slab);
        if (KitMotion.Reduced(this)) return;
        var width = Mathf.Max(24f, Size.X / 3);
        // Fraction of the current period, e.g. time 2.4 gives 2.4 / 1.6 = 1.5, so phase 0.5.
        var phase = (float)(KitMotion.Time(this, FixedTime) / Period % 1.0);
        // At phase 0 the band sits just off the left edge and at 1 just past the right; for width
        // 300 the band is 100 wide and phase 0.5 gives left = -100 + 0.5 × 400 = 100.
        var left = -width + phase * (Size.X + width);
        // The band peaks at 60% of the slab's alpha in its middle and fades to clear at both
        // sides.
        var light = new Color(Colors.White, slab.A * 0.6f);
        var clear = new Color(Colors.White, 0f);
        _band[0] = new Vector2(left, 0); _band[1] = new Vector2(left + width, 0);
        _band[2] = new Vector2(left + width, Size.Y); _band[3] = new Vector2(left, Size.Y);
        _shade[0] = clear; _shade[1] = light; _shade[2] = light; _shade[3] = clear;
        DrawPolygon(_band, _shade);
    }
}
