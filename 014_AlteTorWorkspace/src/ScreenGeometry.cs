namespace AlteTor.Workspace;

public readonly record struct ScreenPoint(int X, int Y);

/// <summary>Bounds in screen space, right and bottom exclusive.</summary>
public readonly record struct ScreenRect(int X, int Y, int Width, int Height)
{
    public int Right => X + Width;

    public int Bottom => Y + Height;

    /// <summary>
    /// A zero or negative size contains no point.
    /// </summary>
    public bool IsEmpty => Width <= 0 || Height <= 0;

    public bool Contains(ScreenPoint point)
        => !IsEmpty && point.X >= X && point.X < Right && point.Y >= Y && point.Y < Bottom;

    /// <summary>The rectangle moved just enough to be wholly inside <paramref name="area"/>, kept
    /// at its size and pulled against the start edge when it cannot fit at all.</summary>
    public ScreenRect Inside(ScreenRect area) => this with
    {
        X = Math.Max(area.X, Math.Min(X, area.Right - Width)),
        Y = Math.Max(area.Y, Math.Min(Y, area.Bottom - Height))
    };
}
