namespace AlteTor.Universe.Flight;

/// <summary>A place, a velocity, a thrust and a throttle, all at one chart time: a node of the
/// spline a burn is flown by.</summary>
public readonly record struct Knot(
    Double3 Position, Double3 Velocity, Double3 Thrust, double Throttle);

/// <summary>A knot at a time between knots, read from the spline <see cref="KnotShape"/> interpolates:
/// its thrust direction the normalized linear blend of the two knots' thrusts.</summary>
public readonly record struct KnotState(
    Double3 R, Double3 V, Double3 Thrust, double Throttle);

/// <summary>A burn on a chart's knots: places and velocities through cubic Hermite between them,
/// thrust and throttle linearly. The time between knots is one global spacing, so the two a time
/// lies between are found without a search.</summary>
public sealed record KnotShape(double Spacing, IReadOnlyList<Knot> Knots)
{
    /// <summary>The knot at a chart time, clamped to the span of the knots.</summary>
    public KnotState At(double t)
    {
        int n = Knots.Count;
        if (n < 2) throw new ArgumentOutOfRangeException(nameof(Knots), n, "A knot shape needs at least two knots.");
        if (!(Spacing > 0)) throw new ArgumentOutOfRangeException(nameof(Spacing), Spacing,
            "A knot shape needs a positive spacing.");
        // A NaN would pass both clamps unchanged into the int cast, so it is rejected here.
        if (double.IsNaN(t)) throw new ArgumentOutOfRangeException(nameof(t), t,
            "A knot shape has no state at a time that is not a number.");
        // Time counts from knot 0 at t = 0, and x counts spacings.
        double spacing = Spacing, x = t / spacing;
        // Clamping i to [0, n−2] keeps i + 1 in range. With s clamped to [0, 1], times outside the
        // span return the first or last knot. For spacing 2, three knots and t = 5: x = 2.5, i =
        // 1, s = 1, giving the last knot.
        int i = (int)Math.Min(n - 2, Math.Max(0, Math.Floor(x)));
        double s = Math.Min(1, Math.Max(0, x - i));
        var k0 = Knots[i]; var k1 = Knots[i + 1];
        double s2 = s * s, s3 = s2 * s;
        double h00 = 2 * s3 - 3 * s2 + 1, h10 = s3 - 2 * s2 + s, h01 = 3 * s2 - 2 * s3, h11 = s3 - s2;
        double d00 = 6 * s2 - 6 * s, d10 = 3 * s2 - 4 * s + 1, d01 = 6 * s - 6 * s2, d11 = 3 * s2 - 2 * s;
        double u = 1 - s;
        double fx = k0.Thrust.X * u + k1.Thrust.X * s, fy = k0.Thrust.Y * u + k1.Thrust.Y * s, fz = k0.Thrust.Z * u + k1.Thrust.Z * s;
        // Opposite or zero thrusts blend to zero length, and the zero vector then replaces a NaN
        // direction.
        double mag = Math.Sqrt(fx * fx + fy * fy + fz * fz);

        // Tangents are scaled by the spacing because the basis runs over s, not time. Vel divides
        // by it again, as d/dt = (1/spacing)·d/ds.
        double Pos(double p0, double p1, double v0, double v1) =>
            p0 * h00 + p1 * h01 + spacing * (v0 * h10 + v1 * h11);
        double Vel(double p0, double p1, double v0, double v1) =>
            (p0 * d00 + p1 * d01) / spacing + v0 * d10 + v1 * d11;

        return new KnotState(
            new(Pos(k0.Position.X, k1.Position.X, k0.Velocity.X, k1.Velocity.X),
                Pos(k0.Position.Y, k1.Position.Y, k0.Velocity.Y, k1.Velocity.Y),
                Pos(k0.Position.Z, k1.Position.Z, k0.Velocity.Z, k1.Velocity.Z)),
            new(Vel(k0.Position.X, k1.Position.X, k0.Velocity.X, k1.Velocity.X),
                Vel(k0.Position.Y, k1.Position.Y, k0.Velocity.Y, k1.Velocity.Y),
                Vel(k0.Position.Z, k1.Position.Z, k0.Velocity.Z, k1.Velocity.Z)),
            mag == 0 ? Double3.Zero : new(fx / mag, fy / mag, fz / mag),
            k0.Throttle * u + k1.Throttle * s);
    }
}
