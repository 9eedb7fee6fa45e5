namespace AlteTor.Workspace;

/// <summary>
/// A rectangle in logical points, origin top-left. Pure value: no UI framework, no
/// DIP conversion, no screen concepts (ADR-0006:7).
/// </summary>
public readonly record struct LogicalRect(double X, double Y, double Width, double Height)
{
    public static LogicalRect Empty => default;

    public double Right => X + Width;
    public double Bottom => Y + Height;
    /// <summary>
    /// Empty rectangles report zero area, so two negative sides never multiply into a positive
    /// area.
    /// </summary>
    public double Area => IsEmpty ? 0.0 : Width * Height;
    public bool IsEmpty => Width <= 0.0 || Height <= 0.0;

    public LogicalPoint Position => new(X, Y);
    public LogicalSize Size => new(Width, Height);

    /// <summary>Point containment, half-open: left/top edges in, right/bottom edges out.</summary>
    public bool Contains(LogicalPoint point) =>
        !IsEmpty && point.X >= X && point.X < Right && point.Y >= Y && point.Y < Bottom;

    /// <summary>Intersection rectangle; empty when the rectangles do not overlap.</summary>
    public LogicalRect Intersect(LogicalRect other)
    {
        var x = Math.Max(X, other.X);
        var y = Math.Max(Y, other.Y);
        var right = Math.Min(Right, other.Right);
        var bottom = Math.Min(Bottom, other.Bottom);
        // Strict comparisons make rectangles that only share an edge give Empty, as with the
        // half-open Contains: (0,0,10,10) and (10,0,5,5) give right == x == 10.
        return right > x && bottom > y ? new LogicalRect(x, y, right - x, bottom - y) : Empty;
    }

    /// <summary>The rectangle translated by (dx, dy); size unchanged.</summary>
    public LogicalRect Offset(double dx, double dy) => this with {X = X + dx, Y = Y + dy};
}
