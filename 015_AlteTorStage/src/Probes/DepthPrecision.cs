using System.Globalization;

namespace AlteTor.Stage.Probes;

/// <summary>One scale at which depth must be separated, and the separation bodies there need.</summary>
/// <param name="Id">A name for the scale, for example <c>docking</c>.</param>
/// <param name="NearestDistance">Distance from the camera to the nearest body it must separate.</param>
/// <param name="PairDistance">Distance from the camera of two bodies it must keep in order, back from front.</param>
/// <param name="Required">The relative depth separation those bodies need.</param>
public sealed record DepthCase(string Id, double NearestDistance, double PairDistance, double Required)
{
    /// <summary>
    /// The scales checked: docking, a ship at a station, a moon before its planet, a ring before its
    /// planet, and the whole system.
    /// </summary>
    public static IReadOnlyList<DepthCase> All { get; } =
    [
        new("docking", 10.0, 50.0, 0.0001),
        new("ship-station", 200.0, 1000.0, 0.0001),
        new("moon-planet", 10.0, 300000000.0, 0.1),
        new("ring-planet", 640000000.0, 700000000.0, 0.01),
        new("system", 149597870700.0, 149597870700.0, 0.1),
    ];
}

/// <summary>
/// Where a depth plane places the near plane for one nearest distance.
/// <see cref="Fixed"/> keeps 1 m everywhere. Both depend only on the nearest distance and never see the bodies.
/// </summary>
public abstract record NearPlane
{
    /// <summary>
    /// One metre whatever the nearest distance, so close bodies get no finer near plane.
    /// </summary>
    public static NearPlane Fixed { get; } = new FixedNear(1.0);

    public static NearPlane Adaptive { get; } = new AdaptiveNear();

    public abstract double For(double nearestDistance);

    private sealed record FixedNear(double Near) : NearPlane
    {
        public override double For(double nearestDistance) => Near;
    }

    private sealed record AdaptiveNear : NearPlane
    {
        public override double For(double nearestDistance)
        {
            // Rejected here before the distance reaches the map.
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(nearestDistance);
            return DistanceMap.NearPlane(nearestDistance);
        }
    }
}

/// <summary>
/// What a row of depth-test columns tells about a relative depth error: an estimate when the wrong
/// columns end inside the row, otherwise only a lower or an upper bound.
/// </summary>
public readonly record struct DepthCellReading(double? Estimate, double AtLeast, double AtMost)
{
    /// <param name="wrongColumns">For each column across the cell, whether its depth order came out wrong.</param>
    /// <param name="rel">The relative depth difference spanned from the cell's centre to its edge.</param>
    public static DepthCellReading Of(IReadOnlyList<bool> wrongColumns, double rel)
    {
        ArgumentNullException.ThrowIfNull(wrongColumns);
        ArgumentOutOfRangeException.ThrowIfLessThan(wrongColumns.Count, 4);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(rel);
        int columns = wrongColumns.Count;
        // Columns span [-1, 1] from edge to edge, so one column is 2/columns wide.
        double columnWidth = 2.0 / columns;
        double edge = 0.0;
        for (int column = 0; column < columns; ++column)
            if (wrongColumns[column])
                edge = Math.Max(edge, Math.Abs((column + 0.5) / columns * 2.0 - 1.0));
        // No wrong column: the error is below what one column can show.
        if (edge == 0.0)
            return new DepthCellReading(null, 0.0, 2.0 * rel * columnWidth);
        // Only the outermost columns pass this test (8 columns: 0.875 ≥ 0.75). The error then runs
        // past the row, so only a lower bound is known.
        if (edge >= 1.0 - columnWidth)
            return new DepthCellReading(null, 2.0 * rel, double.PositiveInfinity);
        // With 8 columns, the furthest wrong column at 0.375 gives an estimate of 0.75·rel.
        return new DepthCellReading(2.0 * rel * edge, 0.0, double.PositiveInfinity) { Band = edge };
    }

    /// <summary>How far from the cell's centre the wrong columns reached, from 0 to 1.</summary>
    public double Band { get; init; }

    /// <summary>
    /// Several rows of one cell: the greatest lower bound, the smallest upper bound, and the estimate
    /// of the widest band that is not below that lower bound. Bounds that contradict each other leave
    /// the reading without an upper bound.
    /// </summary>
    public static DepthCellReading Combine(IEnumerable<DepthCellReading> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        List<DepthCellReading> readings = rows.ToList();
        // Max over nullables yields null for no rows, so an empty sequence reads as a lower bound
        // of 0.
        double atLeast = readings.Max(row => (double?) row.AtLeast).GetValueOrDefault();
        DepthCellReading? best = null;
        double atMost = double.PositiveInfinity;
        foreach (DepthCellReading row in readings)
        {
            atMost = Math.Min(atMost, row.AtMost);
            // A null estimate compares false, so rows holding only bounds are never chosen. On
            // equal bands the first row wins.
            if (row.Estimate >= atLeast && (best is null || row.Band > best.Value.Band))
                best = row;
        }
        // An upper bound below the lower bound or the estimate cannot hold, so it is dropped
        // rather than kept.
        if (atMost < Math.Max(atLeast, best?.Estimate ?? 0.0))
            atMost = double.PositiveInfinity;
        return new DepthCellReading(best?.Estimate, atLeast, atMost) { Band = best?.Band ?? 0.0 };
    }

    /// <summary>
    /// A reading with only a lower bound has an infinite AtMost, so it never meets a finite
    /// requirement.
    /// </summary>
    public bool Meets(double required) =>
        Estimate.HasValue ? Estimate.Value <= required : AtMost <= required;

    public override string ToString() =>
        Estimate is { } estimate
            ? estimate.ToString("0.0e0", CultureInfo.InvariantCulture)
            : AtMost < double.PositiveInfinity
                ? "< " + AtMost.ToString("0.0e0", CultureInfo.InvariantCulture)
                : "> " + AtLeast.ToString("0.0e0", CultureInfo.InvariantCulture);
}

/// <summary>
/// What the depth planes of one frame can promise about the distances written to the depth
/// buffer, derived from float's arithmetic alone so a probe can compare it against a
/// framebuffer it just read back in.
/// </summary>
/// <remarks>
/// The reversed formats store <c>(near · (far − z)) / (z · (far − near))</c>;
/// <see cref="DepthBuffer.Unorm24"/> stores <c>(far · (z − near)) / (z · (far − near))</c>.
/// Either 24-bit format resolves no finer than one step of its range.
/// </remarks>
public static class DepthPrecision
{
    /// <summary>One step of a 24-bit normalised depth value over [0, 1].</summary>
    private const double Unorm24Step = 1.0 / ((1 << 24) - 1);

    /// <param name="z">True distance from the camera, metres.</param>
    /// <returns>What the buffer stores for it, running from 0 to 1.</returns>
    public static double Stored(DepthBuffer buffer, double z, double near, double far)
    {
        Validate(z, near, far);
        // Reversed formats store 1 at near and 0 at far; Unorm24 stores 0 at near and 1 at far.
        return buffer switch
        {
            DepthBuffer.ReverseFloat32 or DepthBuffer.ReverseUnorm24 => near * (far - z) / (z * (far - near)),
            DepthBuffer.Unorm24 => far * (z - near) / (z * (far - near)),
            _ => throw new ArgumentOutOfRangeException(nameof(buffer), buffer, null)
        };
    }

    /// <param name="z">True distance from the camera, metres.</param>
    /// <returns>The smallest difference in true distance the buffer can hold at <paramref name="z"/>.</returns>
    public static double ResolvableStep(DepthBuffer buffer, double z, double near, double far)
    {
        double stored = Stored(buffer, z, near, far);
        double step = buffer switch
        {
            DepthBuffer.ReverseFloat32 => FloatSpacing(stored),
            DepthBuffer.ReverseUnorm24 or DepthBuffer.Unorm24 => Math.Max(Unorm24Step, FloatSpacing(stored)),
            _ => throw new ArgumentOutOfRangeException(nameof(buffer), buffer, null)
        };
        // Divides by the slope of the stored value, |d stored/dz| = near·far / (z²·(far − near)),
        // the same for both formulas. With near 1, far 1e6, z 1000 and a step of 1e-7, this gives
        // about 0.1 m.
        return step * z * z * (far - near) / (near * far);
    }

    /// <summary><see cref="ResolvableStep"/> in units of the distance, against a probe's own threshold.</summary>
    /// <param name="trueDistance">True distance from the camera, metres.</param>
    public static double ResolvableRelative(DepthBuffer buffer, double trueDistance, double near, double far)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(trueDistance);
        double z = DistanceMap.Map(trueDistance);
        double mapped = ResolvableStep(buffer, z, near, far);
        // Up to 20000 m the mapped and true distances are treated as equal. Beyond that, dividing
        // by this factor scales the mapped step up by d/20000, so at 2e5 m it grows tenfold.
        double toTrue = trueDistance <= 20000.0 ? 1.0 : 20000.0 / trueDistance;
        return mapped / toTrue / trueDistance;
    }

    /// <summary>What float32 advances by at <paramref name="value"/>.</summary>
    public static double FloatSpacing(double value)
    {
        // Rounded to float first and sign dropped. The spacing is about 1.19e-7 at 1.0 and 5.96e-8
        // at 0.5.
        float magnitude = (float) Math.Abs(value);
        return magnitude == 0f ? float.Epsilon : MathF.BitIncrement(magnitude) - magnitude;
    }

    private static void Validate(double z, double near, double far)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(near);
        if (far <= near) throw new ArgumentOutOfRangeException(nameof(far), far, "far must exceed near");
        // Outside [near, far] the stored value would leave [0, 1].
        if (z < near || z > far) throw new ArgumentOutOfRangeException(nameof(z), z, "z must lie between near and far");
    }
}
