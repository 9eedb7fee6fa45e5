namespace AlteTor.Universe.Flight;

/// <summary>
/// A constant-attitude segment: the vehicle holds the specified
/// <see cref="Double3"/> up vector and <see cref="Double3"/> nose
/// direction throughout the segment's lifetime.
/// </summary>
/// <param name="T0">The simulation time at which the hold begins.</param>
/// <param name="T1">
/// The simulation time at which the hold ends. Pass <see langword="null"/>
/// for an open-ended hold.
/// </param>
/// <param name="Nose">The desired nose-pointing direction, in the reference frame.</param>
/// <param name="Up">The desired up/roll direction, in the reference frame.</param>
/// <param name="Frame">The reference frame in which <paramref name="Nose"/>
/// and <paramref name="Up"/> are expressed.</param>
public sealed record AttitudeHold(
    double T0,
    double? T1,
    Double3 Nose,
    Double3 Up,
    FrameRef Frame)
    : AttitudeSegment(T0, T1)
{
    /// <summary>
    /// The desired direction the vehicle's long axis should point during the hold.
    /// </summary>
    public Double3 Nose { get; init; } = Nose;

    /// <summary>
    /// The desired up/roll direction during the hold, in the reference
    /// frame.
    /// </summary>
    public Double3 Up { get; init; } = Up;

    /// <summary>
    /// The reference frame in which <see cref="Nose"/> and
    /// <see cref="Up"/> are expressed.
    /// </summary>
    public FrameRef Frame { get; init; } = Frame;
}
