using AlteTor.App.Shell;
using AlteTor.Game.Theme;
using AlteTor.Workspace;
using Godot;

namespace AlteTor.Game.Shell;

/// <summary>The preview that shows where a picked Panel will land: the marker of a slot, or the rectangle
/// a join, split, docked edge or floating window would take. It ignores the pointer entirely.</summary>
public partial class DropPreview : Control
{
    private ShellContext? _shell;

    public DropTarget? Target { get; private set; }

    public void Build(ShellContext shell)
    {
        _shell = shell;
        Name = "DropPreview";
        SetAnchorsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Ignore;
        Visible = false;
    }

    public void Show(DropTarget? target)
    {
        // Repeated calls with an equal target skip the redraw, so per-frame hover updates cost
        // nothing.
        if (target == Target)
            return;

        Target = target;
        Visible = target is not null;
        QueueRedraw();
    }

    public override void _Draw()
    {
        // Target types not matched here draw nothing.
        switch (Target)
        {
            case DropTarget.Slot slot:
                DrawRect(Rect(slot.Marker), GamePalette.Accent);
                break;

            case DropTarget.Join join:
                Area(join.Preview);
                break;

            case DropTarget.Split split:
                Area(split.Preview);
                break;

            case DropTarget.Dock carve:
                Area(carve.Preview);
                break;

            case DropTarget.Float float_:
                Area(float_.Bounds);
                break;
        }
    }

    private void Area(LogicalRect area)
    {
        // The 2-pixel inset keeps the 2-pixel outline inside the area. For example, 100×60 at
        // (10,10) becomes 96×56 at (12,12).
        var rect = Rect(area).Grow(-2);
        // With reduced transparency, the fill is stronger so it still reads.
        var alpha = _shell!.Spec.Options.ReduceTransparency ? 0.32f : 0.18f;
        DrawRect(rect, GamePalette.WithAlpha(GamePalette.Accent, alpha));
        DrawRect(rect, GamePalette.Accent, false, 2);

        // The tab well of the destination, at the spot it would take.
        const int tab = 8;
        // A 16-pixel line (tab × 2) along the top-left edge.
        DrawLine(rect.Position, rect.Position + new Vector2(tab * 2, 0), GamePalette.Text, 2);
    }

    private static Rect2 Rect(LogicalRect rect) => new((float)rect.X, (float)rect.Y, (float)rect.Width, (float)rect.Height);
}
