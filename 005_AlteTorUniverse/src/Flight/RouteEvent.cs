namespace AlteTor.Universe.Flight;

/// <summary>A route moment that is none of the route's duration: the arrival and departure
/// instants, and then each fuel level the route writes, or reads against, and each crew figure,
/// in time order. The foot's mass curve divides through each of its instants, and a duration
/// cannot own it.</summary>
public readonly record struct RouteEvent(double T, RouteEventKind Kind);
