namespace AlteTor.Universe.Flight;

/// <summary>A phase: the interval <c>[T0, T1]</c> and the foot's mode over it. <c>T1</c> is
/// absent on the route's last phase, which has no end in the stream that gives it.</summary>
public readonly record struct RoutePhase(
    double T0, double? T1, PhaseMode Mode);
