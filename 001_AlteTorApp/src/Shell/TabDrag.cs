using AlteTor.Stage;
using AlteTor.Workspace;

namespace AlteTor.App.Shell;

/// <summary>
/// Moves one tab between panels. Over a strip it picks a slot between tabs,
/// near a panel's side it splits that panel, and anywhere else over a panel
/// it joins it. A tab that is alone in its panel cannot split that panel.
/// </summary>
public sealed class TabDrag
{
    public const double Threshold = 5;

    /// <summary>The share of a panel's width or height each side edge claims.</summary>
    public const double EdgeShare = 0.25;

    /// <summary>How close a window edge has to be for the zone around it.</summary>
    public const double WindowEdge = 32;

    /// <summary>The strip padding at each end that scrolls the strip of its own.</summary>
    public const double ScrollBand = 28;

    public static readonly LogicalSize FloatSize = new(360, 420);

    private static readonly LogicalPoint Grip = new(48, 17);

    private readonly WindowId _source;
    private readonly GroupId _sourceGroup;
    private readonly bool _alone;
    private readonly ScreenPoint _pressAt;
    private readonly double _scale;
    private readonly LayoutRules _rules;
    private readonly bool _acrossWindows;
    private bool _done;

    public TabDrag(
        PanelId tab,
        WindowId window,
        GroupId group,
        bool alone,
        ScreenPoint pressAt,
        double scale,
        LayoutRules rules,
        bool acrossWindows
    ) {
        ArgumentNullException.ThrowIfNull(rules);
        Tab = tab;
        _source = window;
        _sourceGroup = group;
        _alone = alone;
        _pressAt = pressAt;
        // Zero, negative and NaN scales all fall back to 1, because NaN > 0 is false.
        _scale = scale > 0 ? scale : 1;
        _rules = rules;
        _acrossWindows = acrossWindows;
    }

    public PanelId Tab { get; }

    /// <summary>True once a press became a drag and a drop would move the tab.</summary>
    public bool Dragging { get; private set; }
    public DropTarget? Target { get; private set; }

    /// <summary>
    /// Follows the pointer. A press becomes a drag once it has travelled <see cref="Threshold"/>; from
    /// then on the target is whatever lies under the point in the front-most window it is over:
    /// a strip's slot, a zone handle, a window edge, a panel, or the window's free area. Outside
    /// every window the tab would become a window of its own.
    /// </summary>
    /// <param name="at">The pointer, in screen pixels.</param>
    /// <param name="windows">The windows' drop maps, front to back.</param>
    public void Move(ScreenPoint at, IReadOnlyList<DropWindow> windows)
    {
        ArgumentNullException.ThrowIfNull(windows);
        if (_done)
            return;
        if (!Dragging)
        {
            // The threshold is logical, the points are screen pixels.
            var (dx, dy) = ((double)at.X - _pressAt.X, (double)at.Y - _pressAt.Y);
            if (Math.Sqrt(dx * dx + dy * dy) < Threshold * _scale)
                return;
            Dragging = true;
        }
        Target = Under(at, windows);
    }

    private DropTarget? Under(ScreenPoint at, IReadOnlyList<DropWindow> windows)
    {
        foreach (var window in windows)
        {
            if (!window.Bounds.Contains(at))
                continue;
            // A window in front hides those behind it, and another window than the tab's own takes
            // it only when drags may cross windows.
            if (window.Id != _source && !_acrossWindows)
                return null;
            var point = window.ToLogical(at);
            // Groups come bottom-most first, so the last one holding the point is the one seen.
            var groups = window.Groups.Reverse().ToList();
            foreach (var group in groups)
            {
                if (group.Strip.Contains(point))
                    return Slot(window.Id, group, point);
            }
            foreach (var (side, handle) in window.Handles)
            {
                if (handle.Contains(point))
                    return new DropTarget.Dock(window.Id, side, DockPreview(window, side), IntoZone: true);
            }
            if (NearEdge(window.Content, point) is { } edge)
                return new DropTarget.Dock(window.Id, edge, DockPreview(window, edge), IntoZone: false);
            foreach (var group in groups)
            {
                if (group.Bounds.Contains(point))
                    return OverGroup(window.Id, group, point);
            }
            return new DropTarget.Float(window.Id,
                new LogicalRect(point.X - Grip.X, point.Y - Grip.Y, FloatSize.Width, FloatSize.Height));
        }
        // Held where it was gripped, at the scale of the window it left.
        return _acrossWindows
            ? new DropTarget.NewWindow(new ScreenRect(
                (int)Math.Round(at.X - Grip.X * _scale), (int)Math.Round(at.Y - Grip.Y * _scale),
                (int)Math.Round(FloatSize.Width * _scale), (int)Math.Round(FloatSize.Height * _scale)))
            : null;
    }

    /// <summary>The zone a dock would make: the window's own preview for the side, else the edge's.</summary>
    private LogicalRect DockPreview(DropWindow window, ZoneSide side) =>
        window.Docks is { } docks && docks.TryGetValue(side, out var preview) ? preview : EdgePreview(window.Content, side);

    /// <summary>Ends the drag and returns the target, or null when it moves nothing.</summary>
    public DropTarget? Drop()
    {
        // Once End has run, Dragging is false and _done is set, so a repeat Drop or a Drop after
        // Cancel returns null.
        var target = Dragging && !_done ? Target : null;
        End();
        return target;
    }

    public void Cancel() => End();

    private void End()
    {
        // _done is only ever set, never cleared, so once ended this drag never reports a target
        // again.
        _done = true;
        Dragging = false;
        Target = null;
    }

    /// <summary>The slot between tabs the point falls into, with the caret and strip scroll.</summary>
    private static DropTarget.Slot Slot(WindowId window, DropGroup group, LogicalPoint point)
    {
        // The slot is the first tab whose midpoint is at or right of the point. Tabs at X 0 and X
        // 100, each 100 wide, have midpoints 50 and 150, so X 120 gives index 1.
        var index = 0;
        while (index < group.Tabs.Count && group.Tabs[index].X + group.Tabs[index].Width / 2 < point.X)
            index++;

        // The caret sits at the strip start when there are no tabs, at the first tab's left edge
        // for index 0, and otherwise at the right edge of the tab before the slot, including after
        // the last tab.
        var x = group.Tabs.Count == 0 ? group.Strip.X
            : index == 0 ? group.Tabs[0].X
            : group.Tabs[index - 1].Right;
        // The 2-wide caret spans x-1 to x+1, so this keeps it inside the strip. Math.Clamp throws
        // when the strip is narrower than 2.
        x = Math.Clamp(x, group.Strip.X + 1, group.Strip.Right - 1);
        // The caret is inset 4 at the top and bottom, so a 28-high strip gives a 20-high caret.
        var caret = new LogicalRect(x - 1, group.Strip.Y + 4, 2, group.Strip.Height - 8);
        // Within ScrollBand of either end the strip scrolls that way. On a strip narrower than 56
        // the left end wins.
        var scroll = point.X < group.Strip.X + ScrollBand ? -1
            : point.X > group.Strip.Right - ScrollBand ? 1
            : 0;
        return new DropTarget.Slot(window, group.Id, index, caret, scroll);
    }

    private DropTarget? OverGroup(WindowId window, DropGroup group, LogicalPoint point)
    {
        var bounds = group.Bounds;
        var own = group.Id == _sourceGroup && window == _source;
        // Joining the group the tab already sits in moves nothing, so the own group never yields a
        // join.
        DropTarget? join = own ? null : new DropTarget.Join(window, group.Id, bounds);
        // && binds tighter than ||. Floating groups never split, and a lone tab never splits its
        // own group. For the own group this returns null.
        if (group.Floating || own && _alone)
            return join;

        // These are shares of the panel size, 0 at that side and 1 at the opposite one. With X
        // 100, width 400 and point X 150, left is 0.125 and right is 0.875.
        var left = (point.X - bounds.X) / bounds.Width;
        var right = (bounds.Right - point.X) / bounds.Width;
        var top = (point.Y - bounds.Y) / bounds.Height;
        var bottom = (bounds.Bottom - point.Y) / bounds.Height;

        // Only a strictly smaller share replaces the current one, so ties go to Left, then Right,
        // then Top.
        var nearest = left;
        var edge = SplitEdge.Left;
        if (right < nearest)
        {
            nearest = right;
            edge = SplitEdge.Right;
        }
        if (top < nearest)
        {
            nearest = top;
            edge = SplitEdge.Top;
        }
        if (bottom < nearest)
        {
            nearest = bottom;
            edge = SplitEdge.Bottom;
        }
        // A point more than a quarter away from every side joins instead of splitting.
        if (nearest > EdgeShare)
            return join;

        // A split halves the size it cuts, so a 300-wide panel split left or right gives 150. Each
        // half must still reach MinimumGroupSize.
        var half = (edge is SplitEdge.Left or SplitEdge.Right ? bounds.Width : bounds.Height) / 2;
        if (half < _rules.MinimumGroupSize)
            return join;

        var preview = edge switch
        {
            SplitEdge.Left => bounds with { Width = half },
            SplitEdge.Right => bounds with { X = bounds.X + half, Width = half },
            SplitEdge.Top => bounds with { Height = half },
            _ => bounds with { Y = bounds.Y + half, Height = half },
        };
        return new DropTarget.Split(window, group.Id, edge, preview);
    }

    /// <summary>The window side closest to the point, if it lies within <see cref="WindowEdge"/>.</summary>
    private static ZoneSide? NearEdge(LogicalRect content, LogicalPoint point)
    {
        (ZoneSide Side, double Distance)[] sides =
        [
            (ZoneSide.Left, point.X - content.X),
            (ZoneSide.Right, content.Right - point.X),
            (ZoneSide.Top, point.Y - content.Y),
            (ZoneSide.Bottom, content.Bottom - point.Y),
        ];

        // Only sides strictly closer than WindowEdge count. A point outside the content has a
        // negative distance, which still wins, and ties go to the side listed first.
        ZoneSide? nearest = null;
        var best = WindowEdge;
        foreach (var (side, distance) in sides)
        {
            if (distance < best)
            {
                best = distance;
                nearest = side;
            }
        }
        return nearest;
    }

    private LogicalRect EdgePreview(LogicalRect content, ZoneSide side)
    {
        // The zone takes the rule's minimum but never more than half the content. With content 500
        // wide and a minimum of 300, it is 250.
        var width = Math.Min(_rules.MinimumZoneWidth, content.Width / 2);
        var height = Math.Min(_rules.MinimumZoneHeight, content.Height / 2);
        return side switch
        {
            ZoneSide.Left => content with { Width = width },
            ZoneSide.Right => content with { X = content.Right - width, Width = width },
            ZoneSide.Top => content with { Height = height },
            _ => content with { Y = content.Bottom - height, Height = height },
        };
    }
}
