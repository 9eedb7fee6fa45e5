namespace AlteTor.Universe.Flight;

/// <summary>
/// Optional roll/up override block that lets an <see cref="AttitudeTrack"/>
/// carry its own roll settings.
/// </summary>
/// <param name="Normal">The normal vector used to derive the up direction.</param>
/// <param name="PhiPad">The roll angle setting.</param>
/// <param name="RollT0">The simulation time at which a roll transition starts, or
/// <see langword="null"/> when none is set.</param>
public readonly record struct AscentUp(
    Double3 Normal,
    double PhiPad,
    double? RollT0) : IEquatable<AscentUp>;
