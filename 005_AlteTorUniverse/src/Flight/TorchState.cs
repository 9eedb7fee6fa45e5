namespace AlteTor.Universe.Flight;

/// <summary>
/// Position, velocity, thrust-path vector, and burn flag of a torch-drive state.
/// </summary>
public readonly record struct TorchState(Double3 R, Double3 V, Double3 APath, bool Burning);
