using AlteTor.Game.Theme;

namespace AlteTor.Game.Kit;

/// <summary>
/// A small status mark: a colored shape per status, drawn rather than taken from a font.
/// </summary>
/// <remarks>
/// The shape carries the meaning, so a status can be told apart by an operator who cannot tell one color from another.
/// </remarks>
public sealed partial class StatusMark : Godot.Control
{
    public StatusMark()
    {
        // The largest shape reaches 5.5 from the center, so 12 leaves room for the 11-wide
        // triangle inside the box.
        CustomMinimumSize = new Godot.Vector2(12, 12);
        SizeFlagsVertical = SizeFlags.ShrinkCenter;     // be as wide as a glyph is, not as tall as the row it sits in
        // Ignore, so the mark never takes hover or clicks from the control it sits in.
        MouseFilter = MouseFilterEnum.Ignore;
    }

    /// <summary>
    /// Godot calls _Draw only when a redraw is queued, so every set queues one.
    /// </summary>
    public Status Status { get => _status; set { _status = value; QueueRedraw(); } }
    private Status _status = Status.Neutral;

    public override void _Draw()
    {
        var center = Size / 2;                          // sized to the square it is drawn into, so the shape sits in the middle of it
        var color = _status switch
        {
            Status.Positive => GetThemeColor(ThemeKeys.Positive, ThemeKeys.Palette),
            Status.Warning => GetThemeColor(ThemeKeys.Warning, ThemeKeys.Palette),
            Status.Negative => GetThemeColor(ThemeKeys.Negative, ThemeKeys.Palette),
            Status.Info => GetThemeColor(ThemeKeys.Info, ThemeKeys.Palette),
            _ => GetThemeColor(ThemeKeys.Muted, ThemeKeys.Palette),
        };

        switch (_status)
        {
            // the radius stays under half the size the box measures, so the antialiasing has the pixel it needs at the edge
            case Status.Positive: DrawCircle(center, 5f, color, antialiased: true); break;
            case Status.Warning: _triangle[0] = center + new Godot.Vector2(0, -5.5f); _triangle[1] = center + new Godot.Vector2(5.5f, 4.5f); _triangle[2] = center + new Godot.Vector2(-5.5f, 4.5f); DrawColoredPolygon(_triangle, color); break;
            case Status.Negative: DrawRect(new Godot.Rect2(center - new Godot.Vector2(4.5f, 4.5f), new Godot.Vector2(9, 9)), color); break;
            case Status.Info: DrawArc(center, 4.5f, 0f, Godot.Mathf.Tau, 24, color, 2f, antialiased: true); break;   // an open ring, not a dot — it must be told apart from positive
            default: DrawLine(center - new Godot.Vector2(5, 0), center + new Godot.Vector2(5, 0), color, 2f, antialiased: true); break;
        }
    }

    public override void _Notification(int what)
    {
        // Colors are read from the theme while drawing, so a theme change must draw again.
        if (what == NotificationThemeChanged) QueueRedraw();
    }

    /// <summary>
    /// Every warning draw reuses this buffer, so drawing allocates no array.
    /// </summary>
    private readonly Godot.Vector2[] _triangle = new Godot.Vector2[3];
}
