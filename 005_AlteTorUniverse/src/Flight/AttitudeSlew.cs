namespace AlteTor.Universe.Flight;

/// <summary>
/// A two-point rotation segment: the vehicle's attitude slews
/// from <see cref="From"/> to <see cref="To"/> across the
/// segment window, with a rotation-rate limit
/// (<see cref="Omega"/>, rad/s) and a rotation-acceleration limit
/// (<see cref="Alpha"/>, rad/s²).
/// </summary>
/// <param name="T0">The simulation time at which the slew begins.</param>
/// <param name="T1">The simulation time at which the slew completes, or
/// <see langword="null"/> when no end time is set.</param>
/// <param name="From">The starting attitude at <paramref name="T0"/>.</param>
/// <param name="To">The ending attitude at <paramref name="T1"/>.</param>
/// <param name="Omega">The maximum allowed rotation rate during the
/// slew, in radians per second.</param>
/// <param name="Alpha">The maximum allowed rotation acceleration during
/// the slew, in radians per second squared.</param>
public sealed record AttitudeSlew(
    double T0,
    double? T1,
    Attitude From,
    Attitude To,
    double Omega,
    double Alpha)
    : AttitudeSegment(T0, T1)
{
    /// <summary>The starting attitude of the slew.</summary>
    public Attitude From { get; init; } = From;

    /// <summary>The ending attitude of the slew.</summary>
    public Attitude To { get; init; } = To;

    /// <summary>The slew's configured maximum rotation rate, in radians
    /// per second.</summary>
    public double Omega { get; init; } = Omega;

    /// <summary>The slew's configured maximum rotation acceleration, in
    /// radians per second squared.</summary>
    public double Alpha { get; init; } = Alpha;
}
