using System.Globalization;

namespace AlteTor.Universe;

/// <summary>
/// A right-handed Cartesian vector with <c>double</c> components, in whatever
/// length unit its producer chose to store.
/// </summary>
public readonly record struct Double3(double X, double Y, double Z)
{
    /// <summary>The origin.</summary>
    public static Double3 Zero => default;

    /// <summary>The unit vector along Y.</summary>
    public static Double3 UnitY => new(0, 1, 0);

    public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

    /// <summary>The same direction at length one; <see cref="Zero"/> stays
    /// zero rather than dividing by nothing.</summary>
    public Double3 Normalized
    {
        get
        {
            double length = Length;
            // A NaN length also fails this test, so a vector with a NaN component normalizes to
            // Zero.
            return length > 0 ? this * (1 / length) : Zero;
        }
    }

    public static Double3 operator +(Double3 a, Double3 b) =>
        new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);

    public static Double3 operator -(Double3 a, Double3 b) =>
        new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

    public static Double3 operator -(Double3 a) => new(-a.X, -a.Y, -a.Z);

    public static Double3 operator *(Double3 a, double k) => new(a.X * k, a.Y * k, a.Z * k);

    public static Double3 operator /(Double3 a, double k) => new(a.X / k, a.Y / k, a.Z / k);

    public static double Dot(Double3 a, Double3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

    /// <summary>
    /// Right-handed: Cross((1,0,0), (0,1,0)) is (0,0,1).
    /// </summary>
    public static Double3 Cross(Double3 a, Double3 b) =>
        new(a.Y * b.Z - a.Z * b.Y,
            a.Z * b.X - a.X * b.Z,
            a.X * b.Y - a.Y * b.X);

    /// <summary>Linear interpolation, unclamped.</summary>
    public static Double3 Lerp(Double3 a, Double3 b, double t) => a + (b - a) * t;

    /// <summary>
    /// A stable rendering for logs and debugging, in
    /// <see cref="CultureInfo.InvariantCulture"/>. Equality stays exact
    /// <c>double</c> equality.
    /// </summary>
    public override string ToString() =>
        $"({X.ToString("R", CultureInfo.InvariantCulture)}, " +
        $"{Y.ToString("R", CultureInfo.InvariantCulture)}, " +
        $"{Z.ToString("R", CultureInfo.InvariantCulture)})";

    /// <summary>
    /// Relative to <paramref name="origin"/> and in units of
    /// <paramref name="metersPerUnit"/>, as single-precision coordinates.
    /// </summary>
    public (float X, float Y, float Z) RelativeTo(Double3 origin, double metersPerUnit)
    {
        // A zero or negative scale throws rather than yielding infinities or a mirrored result.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(metersPerUnit);
        // Subtracting in double before narrowing keeps small offsets from a distant origin. For
        // example, 1e8 + 0.25 minus 1e8 is 0.25, whereas float spacing near 1e8 is 8.
        Double3 d = this - origin;
        return ((float)(d.X / metersPerUnit),
            (float)(d.Y / metersPerUnit),
            (float)(d.Z / metersPerUnit));
    }
}
