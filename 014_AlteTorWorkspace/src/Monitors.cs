namespace AlteTor.Workspace;

/// <summary>A display, described in physical screen pixels: <see cref="Bounds"/> is the whole
/// display, <see cref="Usable"/> what is left for windows (work area minus a taskbar etc.).</summary>
/// <remarks>
/// It is what <see cref="MonitorSetup.Place">Place</see> works on.
/// </remarks>
public sealed record Monitor(ScreenRect Bounds, ScreenRect Usable);

/// <summary>
/// An identity for a monitor arrangement (ADR-0057:5): the non-empty displays' bounds,
/// ordered by position then size. Immutable: <see cref="Screens"/> and
/// <see cref="Key"/> are fixed at construction; build with <see cref="Of"/>.
/// </summary>
public sealed class MonitorSetup : System.IEquatable<MonitorSetup>
{
    /// <summary>The cascade step in pixels (ADR-0057:4): the per-window offset
    /// <see cref="Place"/> adds for each window that lands outside every monitor.</summary>
    public const int Cascade = 32;

    private MonitorSetup(IReadOnlyList<ScreenRect> screens)
    {
        Screens = screens;
        // The key is built with the invariant culture, so it is the same under any current
        // culture. Equality, hashing and ToString all use only this string.
        Key = string.Join(';', screens.Select(
            screen => string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"{screen.X},{screen.Y},{screen.Width},{screen.Height}")));
    }

    public IReadOnlyList<ScreenRect> Screens { get; }
    public string Key { get; }

    /// <summary>The setup of the given displays. Empty rectangles are dropped, the rest
    /// ordered by position then size, so the identity does not depend on the order the
    /// screens come in.</summary>
    public static MonitorSetup Of(IEnumerable<ScreenRect> screens)
    {
        ArgumentNullException.ThrowIfNull(screens);
        var list = new List<ScreenRect>();
        // Dropping empty rectangles and sorting on all four fields gives one key for the same
        // displays, whatever order they arrive in.
        list.AddRange(screens.Where(screen => !screen.IsEmpty)
            .OrderBy(screen => screen.X).ThenBy(screen => screen.Y)
            .ThenBy(screen => screen.Width).ThenBy(screen => screen.Height));
        return new MonitorSetup(list.AsReadOnly());
    }

    /// <summary>How far apart two setups are (ADR-0057:10.1): the difference in display
    /// count first, then the summed width and height differences of the displays they
    /// share by position in the order.</summary>
    private static (int Displays, long Sizes) Distance(MonitorSetup a, MonitorSetup b)
    {
        long sizes = 0;
        for (int i = 0; i < Math.Min(a.Screens.Count, b.Screens.Count); i++)
        {
            // Widening to long before subtracting keeps the difference from overflowing int.
            sizes += Math.Abs((long) a.Screens[i].Width - b.Screens[i].Width)
                     + Math.Abs((long) a.Screens[i].Height - b.Screens[i].Height);
        }

        // Tuples compare element by element, so the display count dominates: (0, 500) is closer
        // than (1, 0).
        return (Math.Abs(a.Screens.Count - b.Screens.Count), sizes);
    }

    /// <summary>The saved arrangement closest to <paramref name="current"/>
    /// (ADR-0057:10.1); null only when <paramref name="saved"/> is empty. Ties keep the
    /// first.</summary>
    public static MonitorSetup? Closest(MonitorSetup current, IEnumerable<MonitorSetup> saved)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(saved);

        MonitorSetup? best = null;
        (int Displays, long Sizes) bestDistance = (int.MaxValue, long.MaxValue);
        foreach (var setup in saved)
        {
            // An exact match returns at once, even if an earlier setup had been kept as best.
            if (setup.Equals(current))
            {
                return setup;
            }

            var distance = Distance(current, setup);
            // Strict less-than keeps the earliest of equally distant setups.
            if (distance.CompareTo(bestDistance) < 0)
            {
                best = setup;
                bestDistance = distance;
            }
        }

        return best;
    }

    /// <summary>The workspace placed on monitors (ADR-0057): each window is kept inside the
    /// monitor it overlaps most; one that overlaps none is cascaded from the main window.
    /// Unchanged when <paramref name="monitors"/> is empty (headless runs).</summary>
    public static WorkspaceSnapshot Place(WorkspaceSnapshot workspace, IReadOnlyList<Monitor> monitors)
    {
        ArgumentNullException.ThrowIfNull(workspace);
        ArgumentNullException.ThrowIfNull(monitors);
        if (monitors.Count == 0)
        {
            return workspace;
        }

        // The main window is placed first because windows that land off every monitor are cascaded
        // from its new position.
        var main = PlaceMain(workspace.Main.Bounds, monitors);
        // This counter is shared by open windows and then closed ones, so closed windows continue
        // the cascade after the open ones.
        var lost = 0;

        ScreenRect Where(ScreenRect bounds)
        {
            if (bounds.IsEmpty)
            {
                return bounds;
            }

            var home = Home(bounds, monitors);
            if (home is not null)
            {
                return Within(bounds, home.Usable);
            }

            // If the main window has no bounds, the first monitor's usable area is the anchor.
            var anchor = main.IsEmpty ? monitors[0].Usable : main;
            // Post-increment: the first lost window is centred on the anchor, the second offset by
            // 32, the third by 64.
            var step = Cascade * lost++;
            // The result is clamped into the usable area of the monitor under the main window, or
            // the first monitor if it is under none.
            return Within(bounds with
            {
                X = anchor.X + ((anchor.Width - bounds.Width) / 2) + step,
                Y = anchor.Y + ((anchor.Height - bounds.Height) / 2) + step,
            }, (Home(main.IsEmpty ? monitors[0].Bounds : main, monitors) ?? monitors[0]).Usable);
        }

        var windows = new List<SavedWindow>();
        // The main window takes the already placed rectangle and never goes through Where, so it
        // does not add to the cascade count.
        windows.AddRange(workspace.Windows.Select(window => window with { Bounds = window.IsMain ? main : Where(window.Bounds) }));
        var closed = new List<ClosedEntry>();
        closed.AddRange(workspace.Closed.Select(entry =>
        {
            // Only closed windows carry bounds. Other closed entries pass through unchanged.
            return entry is not ClosedWindow closedWindow
                ? entry
                : new ClosedWindow(closedWindow.Saved with { Bounds = Where(closedWindow.Saved.Bounds) }, closedWindow.ClosedAt);
        }));
        return new WorkspaceSnapshot(windows.AsReadOnly(), closed.AsReadOnly());
    }

    public bool Equals(MonitorSetup? other) => other is not null && Key == other.Key;

    public override bool Equals(object? obj) => Equals(obj as MonitorSetup);

    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Key);

    public override string ToString() => Key;

    /// <summary>The saved main window's place (ADR-0057:7): where it was, on an enabled
    /// monitor; else centred on the first; else where it was.</summary>
    private static ScreenRect PlaceMain(ScreenRect bounds, IReadOnlyList<Monitor> monitors)
    {
        // Empty main bounds stay empty, and Where then falls back to the first monitor.
        if (bounds.IsEmpty)
        {
            return bounds;
        }

        var home = Home(bounds, monitors);
        if (home is not null)
        {
            return Within(bounds, home.Usable);
        }

        // The main window overlaps no monitor, so it is centred on the first one's usable area.
        var area = monitors[0].Usable;
        return Within(bounds with
        {
            X = area.X + ((area.Width - bounds.Width) / 2),
            Y = area.Y + ((area.Height - bounds.Height) / 2),
        }, area);
    }

    /// <summary>The monitor a rectangle overlaps most, if it overlaps any.</summary>
    private static Monitor? Home(ScreenRect bounds, IReadOnlyList<Monitor> monitors)
    {
        Monitor? home = null;
        long overlap = 0;
        foreach (var monitor in monitors)
        {
            // Overlap is measured against the whole display, not the usable area, so a window
            // lying only under a taskbar still belongs to that monitor.
            long area = Overlap(bounds, monitor.Bounds);
            // Strict greater-than means ties keep the earlier monitor, and zero overlap everywhere
            // yields null.
            if (area > overlap)
            {
                home = monitor;
                overlap = area;
            }
        }

        return home;
    }

    private static long Overlap(ScreenRect a, ScreenRect b)
    {
        long width = Math.Min(a.Right, b.Right) - Math.Max(a.X, b.X);
        long height = Math.Min(a.Bottom, b.Bottom) - Math.Max(a.Y, b.Y);
        // Rectangles that only touch or do not meet give 0.
        return width > 0 && height > 0 ? width * height : 0;
    }

    /// <summary>The rectangle no bigger than the area and then moved inside it, positions
    /// and sizes in pixels.</summary>
    private static ScreenRect Within(ScreenRect bounds, ScreenRect area)
    {
        // The size is capped first, so a window larger than the area ends up no larger than it.
        var size = bounds with
        {
            Width = Math.Min(bounds.Width, area.Width),
            Height = Math.Min(bounds.Height, area.Height),
        };
        return size.Inside(area);
    }
}
