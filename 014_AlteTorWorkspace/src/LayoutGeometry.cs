namespace AlteTor.Workspace;

/// <summary>What is visible under the current window size for a <see cref="WindowLayout"/> (docs/41-geometry.md).</summary>
public sealed class LayoutGeometry
{
    /// <summary>
    /// Instances come only from Build, so every property is set together from one layout and one
    /// set of zone sizes.
    /// </summary>
    private LayoutGeometry()
    {
    }

    public LogicalSize Window { get; private init; }
    /// <summary>The main area: the window above the status bar (16).</summary>
    public LogicalRect Content { get; private init; }
    public LogicalRect StatusBar { get; private init; }
    /// <summary>The rectangle between the expanded side zones (9.3, 13.2).</summary>
    public LogicalRect Unobstructed { get; private init; }
    /// <summary>The Stage maximised over the content area, when a group is (9.9).</summary>
    public LogicalRect? Maximized { get; private init; }
    /// <summary>The share of the application window the Stage has left.</summary>
    public double VisibleStageShare { get; private init; }

    /// <summary>Where each side's zone is drawn: expanded zones, and collapsed ones while they are peeked.</summary>
    public IReadOnlyDictionary<ZoneSide, LogicalRect> Zones { get; private init; } = new Dictionary<ZoneSide, LogicalRect>();

    /// <summary>The rail of each collapsed zone.</summary>
    public IReadOnlyDictionary<ZoneSide, LogicalRect> Handles { get; private init; } = new Dictionary<ZoneSide, LogicalRect>();

    /// <summary>Where each docked group is drawn, by its group id.</summary>
    public IReadOnlyDictionary<GroupId, LogicalRect> Groups { get; private init; } = new Dictionary<GroupId, LogicalRect>();

    public IReadOnlyList<KeyValuePair<GroupId, LogicalRect>> Floating { get; private init; } = [];

    /// <summary>What is drawn over the window (10.1): zone bodies, rails, floating groups and the status bar.</summary>
    public IReadOnlyList<LogicalRect> Obstacles
    {
        get
        {
            // A new list on every read: zone bodies, then rails, then floating groups, with the
            // status bar last.
            var result = new List<LogicalRect>();
            result.AddRange(Zones.Values);
            result.AddRange(Handles.Values);
            result.AddRange(Floating.Select(pair => pair.Value));
            result.Add(StatusBar);
            return result.AsReadOnly();
        }
    }

    /// <summary>Lays out <paramref name="layout"/> for the window size it uses, sizing side zones so the Stage is not flattened (9.11).</summary>
    public static LayoutGeometry Of(WindowLayout layout)
    {
        ArgumentNullException.ThrowIfNull(layout);
        var sizes = FittedSizes(layout);
        return Build(layout, sizes);
    }

    /// <summary>How far a side zone has to shrink for its preferred footprint to fit the window (9.2); 1 when it fits.</summary>
    public static double ShrinkFactor(WindowLayout layout, ZoneSide side)
    {
        ArgumentNullException.ThrowIfNull(layout);
        var rules = layout.Rules;
        // Left and right zones scale by width, top and bottom by height; the factor never exceeds
        // 1, so a large window never grows a zone. Example: width 960 against a reference 1920
        // gives 0.5.
        return side is ZoneSide.Left or ZoneSide.Right
            ? Math.Min(1, layout.WindowSize.Width / rules.ReferenceWindow.Width)
            : Math.Min(1, layout.WindowSize.Height / rules.ReferenceWindow.Height);
    }

    /// <summary>The largest size <paramref name="side"/> zone may have while the Stage keeps its minimum share (9.1).</summary>
    public static double LargestZoneSize(WindowLayout layout, ZoneSide side, double wanted)
    {
        ArgumentNullException.ThrowIfNull(layout);
        var lowest = MinimumSize(layout, side);
        var sizes = FittedSizes(layout);
        // GeometricMaximum never returns less than the minimum, so the clamp bounds never cross;
        // Math.Clamp throws when they do.
        var highest = Math.Clamp(wanted, lowest, GeometricMaximum(layout, side, sizes));

        // The hidden zone keeps the size it will expand to (17.7): probing must not move it.
        if (!layout.Zone(side).IsExpanded)
        {
            return highest;
        }

        bool Holds(double size)
        {
            // A copy, so a probe changes only this side and leaves the other fitted sizes as they
            // are.
            var visible = new Dictionary<ZoneSide, double>(sizes) { [side] = size };
            // The 1e-9 slack keeps a share that lands exactly on the minimum from failing through
            // rounding.
            return Build(layout, visible).VisibleStageShare >= layout.Rules.MinimumStageShare - 1e-9;
        }

        if (Holds(highest))
        {
            return highest;
        }

        // Above the lowest size the Stage share only falls as the zone grows, so halving finds the largest size that holds it (9.1).
        var from = lowest;
        var to = highest;
        // 40 halvings narrow the range to a 2^-40 fraction of its width. The result never drops
        // below the lowest size, even if that size alone misses the share.
        for (var step = 0; step < 40; step++)
        {
            var middle = (from + to) / 2;
            if (Holds(middle))
            {
                from = middle;
            }
            else
            {
                to = middle;
            }
        }

        // The lower end always either passed the test or is the lowest size.
        return from;
    }

    /// <summary>The rectangle a zone would take if a drag docked onto its side (13.2): the whole dimension, then the largest size that keeps the Stage's minimum share.</summary>
    public static LogicalRect DockPreview(WindowLayout layout, ZoneSide side)
    {
        ArgumentNullException.ThrowIfNull(layout);
        var geometry = layout.Geometry;
        var zone = layout.Zone(side);

        // A zone that already holds something keeps how much of the window it takes: the question "can it fit?"
        // is being asked of a size the window has already been laid out with. An empty zone has no such size, and
        // is entitled to the most the Stage minimum grants (9.1).
        if (!zone.IsEmpty && !zone.Collapsed && geometry.Zones.TryGetValue(side, out var shown))
        {
            return shown;
        }

        // An empty or collapsed zone previews at its preferred size scaled to the window, then
        // capped by the Stage share.
        var size = LargestZoneSize(layout, side, zone.Size * ShrinkFactor(layout, side));
        var content = geometry.Content;
        var leftWidth = geometry.Zones.TryGetValue(ZoneSide.Left, out var leftRect) ? leftRect.Width : 0d;
        var rightWidth = geometry.Zones.TryGetValue(ZoneSide.Right, out var rightRect) ? rightRect.Width : 0d;
        // A top or bottom preview spans only the width between the zones now shown on the left and
        // right.
        var width = Math.Max(0d, content.Width - leftWidth - rightWidth);
        return side switch
        {
            ZoneSide.Left => content with { Width = size },
            ZoneSide.Right => content with { X = content.Right - size, Width = size },
            ZoneSide.Top => new LogicalRect(leftWidth, content.Y, width, size),
            ZoneSide.Bottom => new LogicalRect(leftWidth, content.Bottom - size, width, size),
            _ => throw new ArgumentOutOfRangeException(nameof(side)),
        };
    }

    /// <summary>The narrowest a zone may be: its width on the left or right, its height at the top or bottom (9.3).</summary>
    public static double MinimumSize(WindowLayout layout, ZoneSide side)
    {
        ArgumentNullException.ThrowIfNull(layout);
        return side is ZoneSide.Left or ZoneSide.Right ? layout.Rules.MinimumZoneWidth : layout.Rules.MinimumZoneHeight;
    }

    /// <summary>The area of the union of <paramref name="rects"/> (7.8, 10.1): exact, since they are few axis-aligned rectangles.</summary>
    public static double UnionArea(IReadOnlyList<LogicalRect> rects)
    {
        ArgumentNullException.ThrowIfNull(rects);
        var boxes = rects.Where(rect => !rect.IsEmpty).ToList();
        if (boxes.Count == 0)
        {
            return 0;
        }

        // The rectangles' edges cut the area into cells; the union is the cells whose middle some rectangle covers.
        var xs = boxes.SelectMany(rect => new[] { rect.X, rect.Right }).Distinct().Order().ToList();
        var ys = boxes.SelectMany(rect => new[] { rect.Y, rect.Bottom }).Distinct().Order().ToList();
        var area = 0d;
        for (var column = 0; column + 1 < xs.Count; column++)
        {
            for (var row = 0; row + 1 < ys.Count; row++)
            {
                var middle = new LogicalPoint((xs[column] + xs[column + 1]) / 2, (ys[row] + ys[row + 1]) / 2);
                // Every cell edge is a rectangle edge, so a rectangle covering a cell's middle
                // covers the whole cell.
                if (boxes.Exists(rect => rect.Contains(middle)))
                {
                    area += (xs[column + 1] - xs[column]) * (ys[row + 1] - ys[row]);
                }
            }
        }

        return area;
    }

    /// <summary>The sizes the window fits: preferred ones, shrunk together when that flattens the Stage (9.11).</summary>
    private static Dictionary<ZoneSide, double> FittedSizes(WindowLayout layout)
    {
        var preferred = new Dictionary<ZoneSide, double>();
        foreach (var zone in layout.Zones)
        {
            var fitted = zone.Size * ShrinkFactor(layout, zone.Side);
            // Never below the minimum. Example: preferred 300 at factor 0.5 gives 150, which a
            // minimum of 200 raises to 200.
            preferred[zone.Side] = Math.Max(MinimumSize(layout, zone.Side), fitted);
        }

        foreach (var zone in layout.Zones)
        {
            // The dictionary is updated in place, so a zone later in the loop is capped against
            // sizes already capped for earlier zones.
            preferred[zone.Side] = Math.Min(preferred[zone.Side], GeometricMaximum(layout, zone.Side, preferred));
        }

        bool Holds(IReadOnlyDictionary<ZoneSide, double> sizes)
        {
            return Build(layout, sizes).VisibleStageShare >= layout.Rules.MinimumStageShare - 1e-9;
        }

        if (Holds(preferred))
        {
            return preferred;
        }

        // Above their minimum the Stage share only falls as the zones grow (9.11), so every zone is moved the same
        // fraction of the way from its minimum to its preferred size, and halving finds the largest fraction that holds.
        Dictionary<ZoneSide, double> Fitted(double size)
        {
            // Example: with a minimum of 200, a preferred 400 and a fraction of 0.5, the zone gets
            // 300.
            return preferred.ToDictionary(pair => pair.Key, pair => MinimumSize(layout, pair.Key) + ((pair.Value - MinimumSize(layout, pair.Key)) * size), EqualityComparer<ZoneSide>.Default);
        }

        var from = 0d;
        var to = 1d;
        for (var step = 0; step < 40; step++)
        {
            var middle = (from + to) / 2;
            if (Holds(Fitted(middle)))
            {
                from = middle;
            }
            else
            {
                to = middle;
            }
        }

        // At fraction 0 every zone is at its minimum, and that is returned even when it still
        // misses the share.
        return Fitted(from);
    }

    /// <summary>The largest size a zone may be at the window size in hand, disregarding the Stage minimum.</summary>
    private static double GeometricMaximum(WindowLayout layout, ZoneSide side, IReadOnlyDictionary<ZoneSide, double> sizes)
    {
        var window = layout.WindowSize;
        // Top and bottom room is measured within the content height, without the status bar.
        var other = window.Height - layout.Rules.StatusBarHeight;
        double expanded(ZoneSide opposite) => layout.Zone(opposite).IsExpanded ? sizes[opposite] : 0d;

        // Leaves this much beside the opposite expanded zone. Example: width 1000 with a 300 right
        // zone gives the left zone 460.
        const double stageMinimum = 240d;
        var room = side switch
        {
            ZoneSide.Left => window.Width - expanded(ZoneSide.Right) - stageMinimum,
            ZoneSide.Right => window.Width - expanded(ZoneSide.Left) - stageMinimum,
            ZoneSide.Top => other - expanded(ZoneSide.Bottom) - stageMinimum,
            _ => other - expanded(ZoneSide.Top) - stageMinimum,
        };
        // Room can go negative in a small window; the minimum still wins.
        return Math.Max(MinimumSize(layout, side), room);
    }

    /// <summary>Where everything sits for <paramref name="sizes"/>: left and right zones take the content height, top and bottom the width between them (9.6).</summary>
    private static LayoutGeometry Build(WindowLayout layout, IReadOnlyDictionary<ZoneSide, double> sizes)
    {
        var rules = layout.Rules;
        var window = layout.WindowSize;
        // Clamped so a window shorter than the status bar gives an empty content area, not a
        // negative one.
        var contentHeight = Math.Max(0d, window.Height - rules.StatusBarHeight);
        var content = new LogicalRect(0, 0, window.Width, contentHeight);
        var statusBar = new LogicalRect(0, contentHeight, window.Width, rules.StatusBarHeight);

        // A collapsed zone takes no extent, so the top and bottom zones widen over its side.
        double extent(ZoneSide side) => layout.Zone(side).IsExpanded ? sizes[side] : 0d;
        var left = extent(ZoneSide.Left);
        var right = extent(ZoneSide.Right);
        var top = extent(ZoneSide.Top);
        var bottom = extent(ZoneSide.Bottom);
        var middleWidth = Math.Max(0d, window.Width - left - right);

        var zones = new Dictionary<ZoneSide, LogicalRect>();
        var handles = new Dictionary<ZoneSide, LogicalRect>();
        var obstructions = new List<LogicalRect>();
        LogicalRect placeSide(ZoneSide side, double size) => side switch
        {
            ZoneSide.Left => new LogicalRect(0, 0, size, contentHeight),
            ZoneSide.Right => new LogicalRect(window.Width - size, 0, size, contentHeight),
            ZoneSide.Top => new LogicalRect(left, 0, middleWidth, size),
            _ => new LogicalRect(left, contentHeight - size, middleWidth, size),
        };
        LogicalRect peekedPlacement(ZoneSide side, double size)
        {
            var handle = rules.HandleThickness;
            // Sized with the handle and then trimmed, so the overlay sits just inside the rail.
            // Example: with handle 8 and size 300, a left overlay covers 8 to 308.
            var zoneRect = placeSide(side, size + handle);
            return side switch
            {
                // The peeked zone hangs over the Content from the edge, sticking out past the one-thickness handle (16.2).
                ZoneSide.Left => zoneRect with { X = zoneRect.X + handle, Width = size },
                ZoneSide.Right => zoneRect with { Width = size },
                ZoneSide.Top => zoneRect with { Y = zoneRect.Y + handle, Height = size },
                ZoneSide.Bottom => zoneRect with { Height = size },
                _ => throw new ArgumentOutOfRangeException(nameof(side)),
            };
        }

        foreach (var zone in layout.Zones)
        {
            // An empty zone gets neither a body nor a rail.
            if (zone.IsEmpty)
            {
                continue;
            }

            if (zone.IsExpanded)
            {
                var rect = placeSide(zone.Side, sizes[zone.Side]);
                zones[zone.Side] = rect;
                // Expanded zone bodies are the only zone rectangles counted toward the Stage
                // share.
                obstructions.Add(rect);
                continue;
            }

            // A collapsed zone is its rail handle (16.1).
            handles[zone.Side] = placeSide(zone.Side, rules.HandleThickness);

            // A sticky zone, or the one being peeked, is drawn as an overlay beside its rail (16.1).
            if (zone.Sticky || layout.PeekedSide == zone.Side)
            {
                zones[zone.Side] = peekedPlacement(zone.Side, sizes[zone.Side]);
            }
        }

        var groups = new Dictionary<GroupId, LogicalRect>();
        // Peeked and sticky overlays are in zones as well, so their groups get rectangles too.
        foreach (var (side, rect) in zones)
        {
            Place(layout.Zone(side).Root, rect, groups);
        }

        var floating = layout.Floating.Where(group => !group.Collapsed).Select(group => new KeyValuePair<GroupId, LogicalRect>(group.Group.Id, group.Bounds)).ToList();

        LogicalRect visible(LogicalRect rect)
        {
            return rect.Intersect(new LogicalRect(0, 0, window.Width, window.Height));
        }

        // Floating groups keep their full bounds, but only the part inside the window counts
        // against the share.
        obstructions.AddRange(floating.Select(pair => pair.Value).Select(visible));

        LogicalRect? maximized = layout.MaximizedGroupId.HasValue ? content : null;

        // A maximised Stage is the view's own presentation, not the window arrangement the majority rule measures (9.9).
        var windowArea = window.Area;
        // A window with zero area counts as fully visible instead of dividing by zero.
        var visibleStageShare = windowArea <= 0
            ? 1
            : 1 - UnionArea(obstructions) / windowArea;

        return new LayoutGeometry
        {
            Window = window,
            Content = content,
            StatusBar = statusBar,
            Zones = zones,
            Handles = handles,
            Groups = groups,
            Floating = floating,
            Unobstructed = new LogicalRect(left, top, middleWidth, Math.Max(0, contentHeight - top - bottom)),
            Maximized = maximized,
            VisibleStageShare = visibleStageShare,
        };
    }

    private static void Place(LayoutNode node, LogicalRect rect, Dictionary<GroupId, LogicalRect> groups)
    {
        switch (node)
        {
            case TabGroup group:
                groups[group.Id] = rect;
                break;
            case Split split:
                var offset = 0d;
                for (var index = 0; index < split.Children.Count; index++)
                {
                    // Shares are fractions of the parent. Example: width 600 with shares 0.25 and
                    // 0.75 gives 0 to 150 and 150 to 600.
                    var share = split.Sizes[index];
                    var child = split.Axis == SplitAxis.Horizontal
                        ? new LogicalRect(rect.X + (rect.Width * offset), rect.Y, rect.Width * share, rect.Height)
                        : new LogicalRect(rect.X, rect.Y + (rect.Height * offset), rect.Width, rect.Height * share);
                    Place(split.Children[index], child, groups);
                    offset += share;
                }

                break;
        }
    }
}
