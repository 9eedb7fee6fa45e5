using AlteTor.Universe;

namespace AlteTor.Stage.Art;

/// <summary>
/// The octahedral far-LOD render plan (design.md §25.8 / ADR-0018): an 8×8 sheet of
/// 64 px frames, each aimed at the node from one direction of the octahedral map. ONE
/// home for the geometry — the cell walk and the camera — all real-valued (ADR-0013).
/// </summary>
public static class ImpostorSheet
{
    /// <summary>Frames per row: the sheet is <see cref="Grid"/> × <see cref="Grid"/> frames.</summary>
    public const int Grid = 8;

    /// <summary>One frame's edge, in pixels.</summary>
    public const int FramePixels = 64;

    /// <summary>One sheet's edge, in pixels — the file's size contract.</summary>
    public const int SheetPixels = 512;

    /// <summary>The top-left pixel of a frame.</summary>
    public static (int X, int Y) FrameOrigin(int column, int row)
    {
        // There is no range check. For 0..Grid-1 the origins run 0 to 448; for example (3, 2)
        // gives (192, 128). Grid × FramePixels is 8 × 64 = 512, matching SheetPixels.
        return (column * FramePixels, row * FramePixels);
    }

    /// <summary>
    /// The frame a direction falls into (design.md §25.8): the direction, encoded into
    /// the sheet's square and clamped to the grid.
    /// </summary>
    public static (int Column, int Row) FrameOf(Double3 direction)
    {
        (double u, double v) = Encode(direction);
        // Coordinates of exactly ±1 fall into the clamped edge cells.
        return (Cell(u), Cell(v));
    }

    /// <summary>
    /// The unit direction a frame's CENTRE points (design.md §25.8): every frame samples
    /// the node along its own centre ray. <see cref="FrameOf"/> of this direction is the
    /// same frame.
    /// </summary>
    public static Double3 FrameDirection(int column, int row)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(column);
        ArgumentOutOfRangeException.ThrowIfNegative(row);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(column, Grid);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(row, Grid);
        // This gives cell centres in [-1, 1]: column 0 maps to -0.875 and column 7 to 0.875. No
        // sample lies on a cell border, so FrameOf returns this same cell.
        return Decode((column + 0.5) / Grid * 2 - 1, (row + 0.5) / Grid * 2 - 1);
    }

    /// <summary>
    /// The orthographic capture one frame uses (design.md §25.8): the camera sits at
    /// twice the bound radius out along the frame's own direction and gazes back at the
    /// origin. The frame covers 2 bound radii; the clip planes span 0.01 to 4 bound radii.
    /// </summary>
    /// <param name="column">the frame's column</param>
    /// <param name="row">the frame's row</param>
    /// <param name="radius">the asset's bound radius (bounding-sphere radius or impostor bound)</param>
    public static ImpostorCamera Camera(int column, int row, double radius)
    {
        // FrameDirection also rejects a column or row outside 0..Grid-1.
        Double3 toward = FrameDirection(column, row);
        (Double3 right, Double3 up) = Basis(toward);
        // From 2r out, the sphere spans depths r to 3r, inside the 0.01r to 4r clip range. Size 2r
        // is the sphere's diameter.
        return new ImpostorCamera(
            Position: toward * (radius * 2),
            Right: right,
            Up: up,
            Size: radius * 2,
            Near: radius * 0.01,
            Far: radius * 4);
    }

    /// <summary>
    /// The two screen axes of a camera along <paramref name="direction"/>, built from
    /// world +Y (or ∓Z when the direction is nearly vertical). Render plan, so
    /// real-valued (ADR-0013).
    /// </summary>
    public static (Double3 Right, Double3 Up) Basis(Double3 direction)
    {
        // Normalizing lets the projection below remove exactly the component along toward.
        Double3 toward = direction.Normalized;
        // Near the poles, +Y is almost parallel to toward and its projection would shrink toward
        // zero, so ∓Z is used instead. Sign is nonzero here because |Y| > 0.99.
        Double3 reference = Math.Abs(toward.Y) > 0.99 ? new Double3(0, 0, -Math.Sign(toward.Y)) : Double3.UnitY;
        // This subtracts the part of reference along toward, leaving a unit vector perpendicular
        // to it, which is returned as Up.
        Double3 right = (reference - toward * Double3.Dot(reference, toward)).Normalized;
        // Right is the cross product, perpendicular to both the direction and Up.
        return (Double3.Cross(right, toward), right);
    }

    private static int Cell(double coordinate)
    {
        // This maps [-1, 1] onto 0..Grid-1. For example, u = 0.3 gives 1.3 / 2 × 8 = 5.2, so cell
        // 5; u = 1 gives 8, clamped to 7.
        return Math.Clamp((int)Math.Floor((coordinate + 1) / 2 * Grid), 0, Grid - 1);
    }

    private static double SignOf(double value)
    {
        // Zero counts as positive, unlike Math.Sign, so a folded coordinate on an axis keeps its
        // full 1 - |other| value instead of becoming 0.
        return value >= 0 ? 1 : -1;
    }

    /// <summary>The standard octahedral encoding: unit direction onto the square.</summary>
    private static (double U, double V) Encode(Double3 direction)
    {
        // Dividing by the L1 norm puts the point on the octahedron |x|+|y|+|z| = 1, and a
        // zero-length direction divides by zero. Y ≥ 0 keeps X and Z; the lower half folds into
        // the square's corners.
        Double3 p = direction / (Math.Abs(direction.X) + Math.Abs(direction.Y) + Math.Abs(direction.Z));
        return p.Y >= 0
            ? (p.X, p.Z)
            : ((1 - Math.Abs(p.Z)) * SignOf(p.X), (1 - Math.Abs(p.X)) * SignOf(p.Z));
    }

    /// <summary>The inverse encoding: square coordinates back to a unit direction.</summary>
    private static Double3 Decode(double u, double v)
    {
        // z is the hemisphere height; a negative value means a folded corner, which is unfolded.
        // For example, (-0.875, 0.875) gives z = -0.75, a lower-hemisphere direction.
        double z = 1 - Math.Abs(u) - Math.Abs(v);
        double x = z >= 0 ? u : (1 - Math.Abs(v)) * SignOf(u);
        double y = z >= 0 ? v : (1 - Math.Abs(u)) * SignOf(v);
        // The height goes into Y and v into Z, matching Encode's use of Y as the hemisphere axis
        // and (X, Z) as the square.
        return new Double3(x, z, y).Normalized;
    }
}

/// <summary>One frame's orthographic capture (design.md §25.8): position, the two screen axes, the world height and the clip planes.</summary>
/// <param name="Position">the camera's eye, real-valued</param>
/// <param name="Right">the camera's first screen axis</param>
/// <param name="Up">the camera's second screen axis</param>
/// <param name="Size">the orthographic world height the frame covers</param>
/// <param name="Near">the near clip distance</param>
/// <param name="Far">the far clip distance</param>
public readonly record struct ImpostorCamera(
    Double3 Position, Double3 Right, Double3 Up, double Size, double Near, double Far);
