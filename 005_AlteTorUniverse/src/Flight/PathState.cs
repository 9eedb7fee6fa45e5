namespace AlteTor.Universe.Flight;

/// <summary>
/// Состояние для семплов трека: только состояние полета.
/// </summary>
public readonly record struct PathState(
	Double3 R, Double3 V, string Frame, StateVector Rel, Double3 APath,
	Double3? Gravity, Double3? Thrust, bool Engine, bool Rcs, double Felt
);
