namespace AlteTor.Universe.Flight;

/// <summary>The angle, rate, and phase of a maneuver evaluated at one point in time.</summary>
public readonly record struct TurnState(double Angle, double Rate, bool Accelerating);
