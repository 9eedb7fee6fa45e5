using System.Diagnostics.CodeAnalysis;

namespace AlteTor.Stage;

/// <summary>
/// A rectangle in drawable units: device pixels, therefore, because the one
/// over-draw evidence the stage trusts is in those too.
/// </summary>
/// <remarks>
/// Owned here rather than borrowed from the shell so the decision stays free of 
/// WinUI. 
/// </remarks>
/// <param name="X">Left edge.</param>
/// <param name="Y">Top edge.</param>
/// <param name="Width">Extent along X.</param>
/// <param name="Height">Extent along Y.</param>
[SuppressMessage("Performance", "CA1815:Override equals and operator equals on value types", Justification = "Rare box sizes; field equality is the meaning.")]
public readonly record struct ViewRect(double X, double Y, double Width, double Height) {
    /// <summary>The left edge plus its width.</summary>
    public double Right => X + Width;

    /// <summary>The top edge plus its height.</summary>
    public double Bottom => Y + Height;

    /// <summary>True when either extent is not positive.</summary>
    public bool IsEmpty => Width <= 0 || Height <= 0;

    /// <summary>True when the two rectangles share geometry.</summary>
    /// <param name="other">The other rectangle.</param>
    public bool Intersects(ViewRect other) =>
        !IsEmpty && !other.IsEmpty && X < other.Right && other.X < Right && Y < other.Bottom && other.Y < Bottom;

    /// <summary>True when <paramref name="other"/> lies entirely inside this one.</summary>
    /// <param name="other">The rectangle that may be inside.</param>
    public bool Encloses(ViewRect other) =>
        other.X >= X && other.Y >= Y && other.Right <= Right && other.Bottom <= Bottom;

    /// <summary>
    /// True when the point lies inside this rectangle, half open on the right
    /// and bottom so adjacent regions neither overlap nor leave a gap.
    /// </summary>
    /// <param name="x">Horizontal position.</param>
    /// <param name="y">Vertical position.</param>
    public bool Contains(double x, double y) => x >= X && x < Right && y >= Y && y < Bottom;

    /// <summary>This rectangle grown by <paramref name="by"/> on every side.</summary>
    /// <param name="by">How much to grow by; negative shrinks.</param>
    public ViewRect Grow(double by) => new(X - by, Y - by, Width + (2 * by), Height + (2 * by));
}
