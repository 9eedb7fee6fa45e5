namespace AlteTor.Universe.Flight;

/// <summary>
/// <para>A single attitude segment on an attitude program timeline.
/// Concrete segments — <see cref="AttitudeSlew"/>, <see cref="AttitudeHold"/>, and
/// <see cref="AttitudeTrack"/> — supply the actual pointing rule.</para>
/// <para>A segment has a nullable end time <see cref="T1"/> such that
/// <c>T1 == null</c> marks an open-ended segment.</para>
/// </summary>
/// <param name="T0">The simulation time at which the segment begins.</param>
/// <param name="T1">The simulation time at which the segment ends, or
/// <see langword="null"/> for a segment with no defined end.</param>
public abstract record AttitudeSegment(double T0, double? T1) : IEquatable<AttitudeSegment>
    {
        /// <summary>
        /// The simulation time at which the segment begins.
        /// </summary>
        public double T0 { get; init; } = T0;

        /// <summary>
        /// The simulation time at which the segment ends, or <see langword="null"/>
        /// when the segment is open-ended.
        /// </summary>
        public double? T1 { get; init; } = T1;
    }
