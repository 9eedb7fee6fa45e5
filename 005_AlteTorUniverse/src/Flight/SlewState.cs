namespace AlteTor.Universe.Flight;

/// <summary>The attitude, angle, rate, and phase of a slew evaluated at one point in time.</summary>
public readonly record struct SlewState(Attitude Attitude, double Angle, double Rate, bool Accelerating);
