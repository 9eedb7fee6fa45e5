namespace AlteTor.Universe.Flight;

/// <summary>A route phase's own guidance: a burn or a hop's thrust, exhaust velocity, and crew
/// cap, or a turn's rates. A field a phase has no use for holds <c>0</c>.</summary>
public sealed record FlightNumbers(double Thrust, double Ve, double CrewCap, double Omega, double Alpha);
