using System.Collections.Generic;
using AlteTor.App.Theming;
using AlteTor.Game.Theme;
using AlteTor.Workspace;
using Godot;

namespace AlteTor.Game.Shell;

/// <summary>The edge gradients that keep edge panels legible over unknown content.</summary>
/// <remarks>
/// Non-interactive and drawn after the panels: a panel's own background already covers
/// everything except a panel drawing edge to edge, which is exactly what these exist for.
/// App carries only the <i>extent</i> of each strip (<see cref="SurfaceRules.ScrimOf"/>);
/// how the tone recipe is applied is rendering, so it lives here rather than in the model.
/// </remarks>
public partial class ZoneScrims : Control
{
    private readonly List<(ZoneSide Side, LogicalRect Rect)> _strips = new();

    public ZoneScrims()
    {
        Name = "Scrims";
        // Ignored by the mouse so clicks reach the panels underneath.
        MouseFilter = MouseFilterEnum.Ignore;
        SetAnchorsPreset(LayoutPreset.FullRect);
    }

    /// <summary>What was last synced — a seam so layout regions can be verified without rendering.</summary>
    public IReadOnlyList<(ZoneSide Side, LogicalRect Rect)> Strips => _strips;

    /// <summary>Recomputes the strips and redraws.</summary>
    public void Sync(IReadOnlyDictionary<ZoneSide, LogicalRect> zones, bool covered)
    {
        // Cleared first, so a covered sync leaves no strips at all.
        _strips.Clear();
        if (!covered)
        {
            foreach ((ZoneSide Side, LogicalRect Spans) in zones)
            {
                ZoneSide Captured = Side;
                LogicalRect CapturedSpans = Spans;
                _strips.Add((Captured, SurfaceRules.ScrimOf(Captured, CapturedSpans)));
            }
        }
        QueueRedraw();
    }

    public override void _Draw()
    {
        Color Opaque = GamePalette.ToGodot(SurfaceRules.ScrimEdge);
        // Same colour with zero alpha, so the gradient fades only in opacity and never shifts hue.
        Color Clear = new(Opaque, 0);

        foreach ((ZoneSide Side, LogicalRect R) in _strips)
        {
            float Left = (float)R.X, Top = (float)R.Y, Right = (float)R.Right, Bottom = (float)R.Bottom;
            // The colours pair with the vertices below in order: top-left, top-right,
            // bottom-right, bottom-left. Right puts the opaque edge on the strip's left, Left on
            // its right, Bottom at its top, and Top at its bottom.
            Color[] Gradient = Side switch
            {
                ZoneSide.Right => new[] { Opaque, Clear, Clear, Opaque },
                ZoneSide.Left => new[] { Clear, Opaque, Opaque, Clear },
                ZoneSide.Bottom => new[] { Opaque, Opaque, Clear, Clear },
                _ => new[] { Clear, Clear, Opaque, Opaque },
            };
            DrawPolygon(
                new[] { new Vector2(Left, Top), new Vector2(Right, Top), new Vector2(Right, Bottom), new Vector2(Left, Bottom) },
                Gradient);
        }
    }
}
