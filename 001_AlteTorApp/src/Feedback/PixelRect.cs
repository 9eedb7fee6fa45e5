namespace AlteTor.App.Feedback;

/// <summary>
/// A rectangle of a picture in whole pixels: <see cref="X"/> and
/// <see cref="Y"/> its top-left corner, <see cref="Width"/> and
/// <see cref="Height"/> how big it is — for what was kept and what was
/// hidden. <see cref="Right"/> and <see cref="Bottom"/> are exclusive.
/// </summary>
public readonly record struct PixelRect(int X, int Y, int Width, int Height)
{
    public int Right => X + Width;

    public int Bottom => Y + Height;

    public static PixelRect Of(PixelSize size) => new(0, 0, size.Width, size.Height);

    // Two corners as a pointer gave them, in whichever order they were
    // caught: either way the drag went still makes a rectangle.
    public static PixelRect FromCorners(int x0, int y0, int x1, int y1)
        => new(Math.Min(x0, x1), Math.Min(y0, y1), Math.Abs(x1 - x0), Math.Abs(y1 - y0));

    // The part two rectangles have in common, or <c>default</c> when they do
    // not overlap by at least one column and row.
    public PixelRect Intersect(PixelRect other)
    {
        int left = Math.Max(X, other.X);
        int top = Math.Max(Y, other.Y);
        int right = Math.Min(Right, other.Right);
        int bottom = Math.Min(Bottom, other.Bottom);
        // Rectangles that only touch at an edge do not overlap. The default is all zeros, so loops
        // over its pixels run no times.
        return right > left && bottom > top
            ? new PixelRect(left, top, right - left, bottom - top)
            : default;
    }
}
