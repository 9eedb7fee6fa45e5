namespace AlteTor.Workspace;

/// <summary>The edge frame of a floating group: which edges a point grabs, and the bounds a drag
/// of those edges gives.</summary>
public static class FloatingFrame
{
    /// <summary>
    /// The edges within <paramref name="border"/> of <paramref name="at"/> in a frame of
    /// <paramref name="size"/>. Along an edge, the last <paramref name="corner"/> before a
    /// perpendicular edge grabs that edge too, so corners are easy to catch.
    /// </summary>
    public static FrameEdges EdgesAt(LogicalPoint at, LogicalSize size, double border, double corner)
    {
        if (at.X < 0 || at.Y < 0 || at.X >= size.Width || at.Y >= size.Height) return FrameEdges.None;
        var edges = FrameEdges.None;
        var left = at.X < border;
        var right = at.X >= size.Width - border;
        var top = at.Y < border;
        var bottom = at.Y >= size.Height - border;
        if (left || right)
        {
            // On a side edge, the ends of it reach the top and bottom edges as well.
            top |= at.Y < corner;
            bottom |= at.Y >= size.Height - corner;
        }
        if (top || bottom)
        {
            left |= at.X < corner;
            right |= at.X >= size.Width - corner;
        }
        if (left) edges |= FrameEdges.Left;
        else if (right) edges |= FrameEdges.Right;
        if (top) edges |= FrameEdges.Top;
        else if (bottom) edges |= FrameEdges.Bottom;
        return edges;
    }

    /// <summary>
    /// <paramref name="start"/> with the dragged edges moved by (<paramref name="dx"/>,
    /// <paramref name="dy"/>); the edges opposite stay put, and no measure goes below
    /// <paramref name="minimum"/>.
    /// </summary>
    public static LogicalRect Resize(LogicalRect start, FrameEdges edges, double dx, double dy, LogicalSize minimum)
    {
        double left = start.X, top = start.Y, right = start.Right, bottom = start.Bottom;
        if (edges.HasFlag(FrameEdges.Left)) left = Math.Min(left + dx, right - minimum.Width);
        else if (edges.HasFlag(FrameEdges.Right)) right = Math.Max(right + dx, left + minimum.Width);
        if (edges.HasFlag(FrameEdges.Top)) top = Math.Min(top + dy, bottom - minimum.Height);
        else if (edges.HasFlag(FrameEdges.Bottom)) bottom = Math.Max(bottom + dy, top + minimum.Height);
        return new LogicalRect(left, top, right - left, bottom - top);
    }
}
