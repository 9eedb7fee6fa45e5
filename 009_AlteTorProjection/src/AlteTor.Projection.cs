using System;
using System.Collections.Generic;

namespace AlteTor.Projection;

/// <summary>One linear-ramp segment of a projection: from the projection anchor until
/// <paramref name="Until"/>, the value changes by <paramref name="RatePerHour"/> per hour,
/// optionally clamped to [<paramref name="ClampMin"/>, <paramref name="ClampMax"/>].
/// Until == double.PositiveInfinity means "until beyond the horizon".</summary>
public readonly record struct ProjectionSegment(
    double Until,
    double RatePerHour,
    double? ClampMin = null,
    double? ClampMax = null);

/// <summary>A projected value and whether it was asked for past the projection's horizon.</summary>
public readonly record struct ProjectedValue(double Value, bool Stale);

public sealed record Projection(
    double Value,
    double At,
    IReadOnlyList<ProjectionSegment> Segments,
    bool Estimate,
    double SeenAt)
{
    /// <summary>Projected value at absolute time <paramref name="t"/>. When
    /// <paramref name="t"/> ≤ <see cref="At"/> → <c>(Value, Stale: false)</c>.
    /// Beyond the horizon → the value reached at the end of the last segment,
    /// with <c>Stale: true</c>.</summary>
    public ProjectedValue ValueAt(double t)
    {
        double value = Value;
        double anchor = At;

        if (t <= anchor)
            return new ProjectedValue(value, Stale: false);

        foreach (ProjectionSegment segment in Segments)
        {
            // Segments are walked in list order, so they must be sorted by Until; any that ended
            // by the anchor are skipped.
            if (segment.Until <= anchor)
                continue;

            double end = Math.Min(t, segment.Until);
            // Times are in seconds and rates are per hour, so a rate of 10 over 1800 seconds adds
            // 5.
            value += segment.RatePerHour * (end - anchor) / 3600.0;

            if (segment.ClampMin is double min && value < min) value = min;
            if (segment.ClampMax is double max && value > max) value = max;

            if (t <= segment.Until)
                return new ProjectedValue(value, Stale: false);

            // The next segment ramps only from where this one ended.
            anchor = segment.Until;
        }

        // Reached when t lies past every Until; with no segments, Value comes back unchanged.
        return new ProjectedValue(value, Stale: true);
    }
}
