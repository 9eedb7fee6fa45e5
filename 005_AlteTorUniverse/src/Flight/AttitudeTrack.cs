namespace AlteTor.Universe.Flight;

/// <summary>
/// A continuously-updated pointing rule: the
/// <see cref="TrackNose"/> and <see cref="TrackUp"/> trackers decide the
/// vehicle's nose and up vectors.
/// </summary>
/// <param name="T0">The simulation time at which the track begins.</param>
/// <param name="T1">
/// The simulation time at which the track ends. Pass
/// <see langword="null"/> for a track with no end.
/// </param>
/// <param name="Nose">The tracker used to compute the nose direction.</param>
/// <param name="Up">The tracker used to compute the up direction.</param>
/// <param name="Ref">The reference direction the Up vector needs to stay in the same plane with as the Normal.</param>
/// <param name="Ascent">An optional roll/up override block.</param>
public sealed record AttitudeTrack(
    double T0,
    double? T1,
    TrackNose Nose,
    TrackUp Up,
    Double3? Ref = null,
    AscentUp? Ascent = null)
    : AttitudeSegment(T0, T1)
{
    /// <summary>
    /// The nose tracker.
    /// </summary>
    public TrackNose Nose { get; init; } = Nose;

    /// <summary>
    /// The up tracker.
    /// </summary>
    public TrackUp Up { get; init; } = Up;

    /// <summary>
    /// The optional reference direction for the up vector.
    /// </summary>
    public Double3? Ref { get; init; } = Ref;

    /// <summary>
    /// The optional <see cref="AscentUp"/> roll/up override block.
    /// </summary>
    public AscentUp? Ascent { get; init; } = Ascent;
}
