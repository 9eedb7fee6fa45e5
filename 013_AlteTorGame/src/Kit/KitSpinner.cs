using System;
using AlteTor.Localization;
using Godot;

namespace AlteTor.Game.Kit;

/// <summary>
/// The busy sign the kit shows where work is running: a short arc turning,
/// or, where motion is reduced, three dots resting in place. It is announced
/// to screen readers as loading.
/// </summary>
public partial class KitSpinner : Control
{
    /// <summary>
    /// Seconds for one full turn.
    /// </summary>
    private const double Period = 1.2;

    private System.Nullable<Godot.Color> _tint;
    private float _diameter = 20f;

    public KitSpinner()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        CustomMinimumSize = new(_diameter, _diameter);
        KitBindings.BindLocale(this, localizer =>
            this.AccessibilityName = localizer.Text(L.Common.Loading));
    }

    /// <summary>
    /// The ring's diameter in pixels; the dots scale from it. The minimum
    /// size follows it.
    /// </summary>
    public float Diameter
    {
        get => _diameter;
        set
        {
            _diameter = value;
            CustomMinimumSize = new(value, value);
            QueueRedraw();
        }
    }

    /// <summary>
    /// The moment to draw at, in seconds, for screens that settle on one
    /// frozen image of themselves: tests and snapshots. Null draws at the
    /// current moment and keeps redrawing each frame.
    /// </summary>
    public double? FixedTime { get; set; }

    /// <summary>
    /// The drawn colour. Null is the theme's accent.
    /// </summary>
    public System.Nullable<Godot.Color> Tint
    {
        get => _tint;
        set
        {
            _tint = value;
            QueueRedraw();
        }
    }

    public Color Drawn => _tint ?? GetThemeColor(AlteTor.Game.Theme.ThemeKeys.Accent, AlteTor.Game.Theme.ThemeKeys.Palette);

    public override void _Process(double delta)
    {
        // Hidden spinners queue no redraws.
        if (!IsVisibleInTree()) return;

        // A frozen moment or reduced motion draws a still image: nothing to
        // redraw each frame.
        if (FixedTime is null && !KitMotion.Reduced(this)) QueueRedraw();
    }

    public override void _Draw()
    {
        var color = Drawn;
        var center = Size / 2;
        // The inset keeps the 2-pixel arc inside the box. For example, a diameter of 20 gives a
        // radius of 8.
        var radius = _diameter / 2 - 2;
        if (KitMotion.Reduced(this))
        {
            // Three dots rest in place of the turn.
            for (var dot = -1; dot <= 1; dot++)
            {
                // With a diameter of 20, the dots sit at x offsets of -6.4, 0 and +6.4, each with
                // a radius of about 2.2.
                DrawCircle(center + new Vector2(dot * radius * 0.8f, 0), _diameter / 9, color);
            }
        }
        else
        {
            // A short arc turning, so it reads as a spinner at a glance.
            var start = (float)(KitMotion.Time(this, FixedTime) / Period % 1 * Math.Tau);
            // The arc spans three quarters of a circle, drawn in 32 segments, 2 pixels wide and
            // antialiased.
            DrawArc(center, radius, start, start + Mathf.Pi * 1.5f, 32, color, 2, true);
        }
    }

    public override void _Notification(int what)
    {
        // A re-theme repaints.
        if (what == NotificationThemeChanged) QueueRedraw();
    }
}
