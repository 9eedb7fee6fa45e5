namespace AlteTor.Universe.Flight;

/// <summary>A ship's mass, at a route event's instant or the whole ship where no route gives it:
/// the total, its propellant on board, and the jump fuel among that propellant.</summary>
public readonly record struct ShipMasses(double Total, double Prop, double JumpFuel);

/// <summary>A ship's mass at a route event's instant.</summary>
public readonly record struct RouteMass(double T, ShipMasses Masses);
