using AlteTor.Game.Theme;
using AlteTor.Localization;
using Godot;

namespace AlteTor.Game.Kit;

/// A progress bar whose state is also given in words. It shows either an exact fraction or, until
/// one is known, a band sliding across the track.
public partial class KitProgress : HBoxContainer
{
    private const double Period = 1.5;

    private readonly ProgressBar _bar;
    private readonly Label _label;
    private double? _value;
    private double? _fixedTime;
    private bool _moving;

    public KitProgress() : this(null)
    {
    }

    public KitProgress(double? value)
    {
        _bar = new ProgressBar { ShowPercentage = false };
        _bar.MinValue = 0;
        _bar.MaxValue = 1;
        // Step 0 keeps fractional values such as 0.37 from being rounded to the 0..1 range's ends.
        _bar.Step = 0;
        _label = new Label { ThemeTypeVariation = Variations.TextLabel, VerticalAlignment = VerticalAlignment.Center };
        _value = Held(value);
        ThemeTypeVariation = Variations.GapSm;
        MouseFilter = MouseFilterEnum.Ignore;
        _bar.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _bar.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        _bar.CustomMinimumSize = new Vector2(80, 8);
        _bar.MouseFilter = MouseFilterEnum.Ignore;
        _bar.Draw += DrawBand;
        _label.MouseFilter = MouseFilterEnum.Ignore;
        AddChild(_bar);
        AddChild(_label);
        KitBindings.BindLocale(this, _ => Refresh());
    }

    public double? Value
    {
        get => _value;
        set { _value = Held(value); Refresh(); }
    }

    /// A fixed moment for the animation instead of the clock. While one is set, the band holds still.
    public double? FixedTime
    {
        get => _fixedTime;
        set { _fixedTime = value; _bar.QueueRedraw(); }
    }

    /// Whether the band for unknown progress is animating.
    public bool Moving => _moving;

    /// What is said beside the bar, for a harness to read.
    public string Shown => _label.Text;

    public ProgressBar Bar => _bar;

    public override void _Notification(int what)
    {
        if (what == NotificationThemeChanged) Refresh();
    }

    /// Redraws every frame only while the band follows the clock.
    public override void _Process(double delta)
    {
        if (_moving && _fixedTime == null && IsVisibleInTree()) _bar.QueueRedraw();
    }

    /// <summary>
    /// Out-of-range values are clamped, e.g. 1.3 becomes 1 and -0.2 becomes 0. Null stays null and
    /// means unknown.
    /// </summary>
    private static double? Held(double? value) => value is double v ? Math.Clamp(v, 0, 1) : null;

    private void Refresh()
    {
        // AppHost.Of needs the node in a tree, so nothing is updated before it enters one.
        if (!IsInsideTree()) return;
        Localizer language = AppHost.Of(this).Localizer;
        _bar.Value = _value ?? 0;
        // The band animates only when progress is unknown and reduced motion is not requested.
        _moving = _value == null && !KitMotion.Reduced(this);
        if (_value is double held)
        {
            _label.Text = language.Language.Numbers.Percent(held);
            this.AccessibilityName = language.Text(L.Kit.Progress.Done(_label.Text));
        }
        else
        {
            _label.Text = language.Text(L.Kit.Progress.Working);
            this.AccessibilityName = _label.Text;
        }
        _bar.QueueRedraw();
    }

    /// While the progress is unknown, a band a quarter of the track wide slides across it.
    private void DrawBand()
    {
        if (!_moving) return;
        float width = _bar.Size.X;
        float band = width / 4;
        // Fraction of the current cycle, e.g. time 2.25 s / 1.5 s = 1.5, giving phase 0.5.
        float phase = (float)(KitMotion.Time(this, _fixedTime) / Period % 1);
        // The band starts one band-width left of the track and ends at its right edge, clipped to
        // the track. With width 200, band 50 and phase 0.5, it spans 75 to 125.
        float left = Mathf.Max(0, -band + phase * (width + band));
        float right = Mathf.Min(width, -band + phase * (width + band) + band);
        // At phase 0 the band lies wholly off the track, so nothing is drawn.
        if (right > left)
            _bar.DrawStyleBox(_bar.GetThemeStylebox(ThemeItems.Fill), new Rect2(left, 0, right - left, _bar.Size.Y));
    }
}
