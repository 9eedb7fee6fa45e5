using System;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using AlteTor.Workspace;
using Godot;

namespace AlteTor.Game.Shell;

/// <summary>
/// A thin draggable strip on the boundary between two zones (and, for a zone made of a split, on
/// each divider inside it) that changes one zone's thickness — or one split's proportions — as the
/// pointer is dragged.
///
/// The drag is relative — the pointer's travel since the press, anchored to the thickness the zone
/// had when the press began — and Escape restores that thickness.
/// </summary>
public partial class SashView : Control
{
    public const float Thickness = 8;

    private ShellContext _shell = null!;

    // The zone this sash is the boundary of; null when it divides a split instead. The target is
    // either a zone (its thickness) or a split (its shares), and the rest of this class treats the
    // axes accordingly.
    public ZoneSide? Side { get; private set; }
    public (Split Split, int Index)? Divider { get; private set; }

    // The extent, in pixels, of the split this sash divides; the pointer's travel is divided by it
    // to turn pixels into shares.
    public float SplitLength { get; set; }

    // Drawn only while hovered or dragged: an always-on divider would be noise on every screen.
    private bool _hover;

    // The press-to-drag machine: the pointer's travel is measured from where the press landed
    // rather than accumulated, so a resize in progress can be thrown away and the sizes handed
    // back as they were.
    private PressDrag _press;

    // Captured at press so the drag is relative, and so Escape restores. A zone's thickness along
    // its axis, or a split's shares.
    private double _startSize;
    private double[] _startShares = [];

    /// <summary>Point the sash at a zone's boundary.</summary>
    public void BuildForZone(ShellContext shell, ZoneSide side)
    {
        _shell = shell;
        Side = side;
        Common(vertical: side is ZoneSide.Left or ZoneSide.Right);
        Name = $"Sash {side}";
    }

    /// <summary>Point the sash at the divider between two of a split's children — between the (index)th
    /// and (index+1)th children along the split's own axis.</summary>
    public void BuildForSplit(ShellContext shell, Split split, int index)
    {
        _shell = shell;
        Divider = (split, index);
        Common(vertical: split.Axis == SplitAxis.Horizontal);
        Name = $"Divider {index}";
    }

    public override void _GuiInput(InputEvent @event)
    {
        switch (@event)
        {
            case InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: false }:
                _press.Release();
                QueueRedraw();
                AcceptEvent();
                break;
            case InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: true } press:
                _press.Press(press.GlobalPosition);
                // A side with no rect in the geometry starts from a thickness of 0.
                if (Side is { } side)
                    _startSize = _shell.Layout.Geometry.Zones.TryGetValue(side, out var rect)
                        ? (side is ZoneSide.Left or ZoneSide.Right ? rect.Width : rect.Height)
                        : 0;
                if (Divider is { } divider)
                    _startShares = [.. divider.Split.Sizes];
                QueueRedraw();
                AcceptEvent();
                break;
            case InputEventMouseMotion move:
                if (_press.Pressed)
                {
                    var wasDragging = _press.Dragging;
                    if (_press.Moved(move, Restore) is { } delta)
                        Drag(delta);
                    // Redraw only when dragging starts or stops, since that is when the
                    // highlight's alpha changes.
                    if (wasDragging != _press.Dragging)
                        QueueRedraw();
                    AcceptEvent();
                }
                break;
        }
    }

    /// <summary>Turn the travel of the pointer since the press into a thickness for the zone on this
    /// side, or into proportions for the split this is the divider of: pushing the sash towards a
    /// side grows the zone that side; rebalancing two siblings moves only the divider between them,
    /// and holds the total they share.</summary>
    private void Drag(Vector2 delta)
    {
        if (Side is { } side)
        {
            // Left and Up zones grow as the pointer moves right or down; Right and Down zones grow
            // as it moves left or up.
            var change = side switch
            {
                ZoneSide.Left => delta.X,
                ZoneSide.Right => -delta.X,
                ZoneSide.Top => delta.Y,
                _ => -delta.Y,
            };
            _shell.Layout.ResizeZone(side, _startSize + change);
            return;
        }

        // Until SplitLength is set to a positive extent, motion over a split divider does nothing
        // rather than divide by zero.
        if (Divider is { } divider && SplitLength > 0)
        {
            // Pixels become shares: 60 px of travel across a 600 px split moves 0.1 of the split
            // from one side of the divider to the other.
            var change = (divider.Split.Axis == SplitAxis.Horizontal ? delta.X : delta.Y) / SplitLength;

            // Start from the press-time shares on every motion, so the result depends only on
            // total travel and never compounds.
            var shares = (double[])_startShares.Clone();
            var i = divider.Index;
            var sum = shares[i] + shares[i + 1];
            // Each share stays at least 0.1 and the pair keeps its total. With shares 0.5 and 0.3
            // (sum 0.8) and a change of +0.4, the first is clamped to 0.7 and the second becomes
            // 0.1.
            shares[i] = Math.Clamp(shares[i] + change, 0.1, sum - 0.1);
            shares[i + 1] = sum - shares[i];

            _shell.Layout.ResizeSplit(divider.Split, shares);
        }
    }

    /// <summary>What to put back if the resize is abandoned: the zone's thickness, or the split's shares, at the press.</summary>
    private Action Restore()
    {
        var layout = _shell.Layout;
        if (Side is { } side)
        {
            // Copied into locals so the restore keeps this press's sizes even if a later press
            // overwrites the fields.
            var size = _startSize;
            return () =>
            {
                layout.ResizeZone(side, size);
                QueueRedraw();
            };
        }
        if (Divider is { } divider)
        {
            // The restore holds its own copy, so it stays valid whatever later happens to
            // _startShares.
            var shares = (double[])_startShares.Clone();
            return () =>
            {
                layout.ResizeSplit(divider.Split, shares);
                QueueRedraw();
            };
        }
        return () => { };
    }

    public override void _Draw()
    {
        var active = _press.Dragging;
        if (!_hover && !active) return;

        var color = GamePalette.WithAlpha(GamePalette.Accent, active ? 0.9f : 0.6f);
        // The cursor shape doubles as the orientation: Hsize marks a vertical strip, so the line
        // runs down its middle.
        if (MouseDefaultCursorShape == CursorShape.Hsize)
            DrawLine(new Vector2(Size.X / 2, 0), new Vector2(Size.X / 2, Size.Y), color, 2f);
        else
            DrawLine(new Vector2(0, Size.Y / 2), new Vector2(Size.X, Size.Y / 2), color, 2f);
    }

    /// <summary>The hover, the cursor and the tooltip are the same for a zone sash and a split sash.</summary>
    private void Common(bool vertical)
    {
        _press = new PressDrag(_shell.Drags, this);
        MouseFilter = MouseFilterEnum.Stop;
        MouseDefaultCursorShape = vertical ? CursorShape.Hsize : CursorShape.Vsize;
        MouseEntered += () => { _hover = true; QueueRedraw(); };
        MouseExited += () => { _hover = false; QueueRedraw(); };
        HoldTooltip();
        NodeBindings.Bind(this,
            () => _shell.Localizer.LocaleChanged += HoldTooltip,
            () => _shell.Localizer.LocaleChanged -= HoldTooltip);
    }

    private void HoldTooltip() => TooltipText = _shell.Text(L.Zone.Resize);
}
