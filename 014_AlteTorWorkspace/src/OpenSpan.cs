namespace AlteTor.Workspace;

/// <summary>Where a new window goes on its monitor (ADR-0046.2).</summary>
/// <remarks>
/// Pure double arithmetic; unit-testable headless.
/// </remarks>
public static class OpenSpan
{
    /// <summary>The left edge of a window <paramref name="width"/> wide: centred in
    /// <paramref name="area"/> when the body between <paramref name="top"/> and
    /// <paramref name="bottom"/> stays clear of <paramref name="obstacles"/> (expanded by
    /// <paramref name="gap"/>) at that position, else centred in the widest clear run,
    /// else centred itself.</summary>
    public static double CentredLeft(
        LogicalRect area,
        double top,
        double bottom,
        double width,
        IReadOnlyList<LogicalRect> obstacles,
        double gap = 0)
    {
        ArgumentNullException.ThrowIfNull(obstacles);
        var centred = area.X + ((area.Width - width) / 2);

        // Only obstacles crossing the window's vertical band count. Each is widened by the gap on
        // both sides and sorted by left edge for the sweep below.
        var blocks = obstacles
            .Where(rect => !rect.IsEmpty && rect.Y < bottom && rect.Bottom > top)
            .Select(rect => (Left: rect.X - gap, Right: rect.Right + gap))
            .OrderBy(block => block.Left)
            .ToList();

        // An open-interval test: a block that only touches the centred window does not block it.
        if (!blocks.Any(block => block.Left < centred + width && block.Right > centred))
        {
            return centred;
        }

        // A width of -1 lets even a zero-width run become the best.
        var best = (Left: 0.0, Width: -1.0);
        var point = area.X;
        // A zero-width block at the area's right edge closes the final run.
        foreach (var block in blocks.Append((Left: area.Right, Right: area.Right)))
        {
            var run = (Left: block.Left, Right: block.Right);
            var clear = Math.Min(run.Left, area.Right) - point;
            if (clear > best.Width)
            {
                best = (point, clear);
            }

            // Max keeps overlapping blocks from moving the sweep point back.
            point = Math.Max(point, run.Right);
        }

        // Example: area 0–1000, one block 300–500, width 200. The centred left is 400, which is
        // blocked. The runs are 300 and 500 wide, so the result is 500 + (500 - 200) / 2 = 650. If
        // no run fits, the window stays centred even though it overlaps.
        return best.Width >= width ? best.Left + ((best.Width - width) / 2) : centred;
    }
}
