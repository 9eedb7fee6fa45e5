using Godot;

namespace AlteTor.Game.Theme;

/// <summary>
/// A control's chamfered outline as a polygon, clockwise in screen
/// coordinates with the origin at its own top-left corner: each cut corner is
/// replaced by two points.
/// </summary>
public static class Chamfer
{
    const Corners AllCorners = Corners.TopLeft | Corners.TopRight | Corners.BottomRight | Corners.BottomLeft;

    public static Vector2[] Shape(Vector2 size, Corners cut, float cutSize)
    {
        // The buffer is sized exactly from the cut flags, so Write fills every slot.
        var points = new Vector2[PointCount(cut)];
        Write(size, cut, cutSize, points);
        return points;
    }

    /// <summary>The point count the cut implies: four corners, one more per cut corner.</summary>
    public static int PointCount(Corners cut) => 4 + System.Numerics.BitOperations.PopCount((uint)cut & 15u);

    /// <summary>
    /// Writes the polygon over the rectangle's own top-left origin into the
    /// caller's buffer: no allocation, for the per-frame redraws.
    /// </summary>
    public static void Write(Vector2 size, Corners cut, float cutSize, System.Span<Vector2> points)
    {
        // The cut is capped at half the shorter side, so two cuts on one edge meet at most and
        // never cross. For 100×40 with a cut of 30, c is 20.
        float c = Mathf.Min(cutSize, Mathf.Min(size.X, size.Y) / 2f);
        float w = size.X;
        float h = size.Y;

        int n = 0;
        if ((cut & Corners.TopLeft) != 0)
        {
            points[n++] = new Vector2(0, c);
            points[n++] = new Vector2(c, 0);
        }
        else
        {
            points[n++] = Vector2.Zero;
        }

        if ((cut & Corners.TopRight) != 0)
        {
            points[n++] = new Vector2(w - c, 0);
            points[n++] = new Vector2(w, c);
        }
        else
        {
            points[n++] = new Vector2(w, 0);
        }

        if ((cut & Corners.BottomRight) != 0)
        {
            points[n++] = new Vector2(w, h - c);
            points[n++] = new Vector2(w - c, h);
        }
        else
        {
            points[n++] = new Vector2(w, h);
        }

        if ((cut & Corners.BottomLeft) != 0)
        {
            points[n++] = new Vector2(c, h);
            // The last point is written without advancing n. The span must hold at least
            // PointCount(cut) entries.
            points[n] = new Vector2(0, h - c);
        }
        else
        {
            points[n] = new Vector2(0, h);
        }
    }

    /// <summary>The same polygon with its first point repeated at the end, for stroking.</summary>
    public static Vector2[] Closed(Vector2[] shape)
    {
        // The shape needs at least one point, because shape[0] is read for the closing point.
        ArgumentNullException.ThrowIfNull(shape);
        var closed = new Vector2[shape.Length + 1];
        shape.CopyTo(closed, 0);
        closed[^1] = shape[0];
        return closed;
    }
}
