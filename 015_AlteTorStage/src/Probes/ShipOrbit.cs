namespace AlteTor.Stage.Probes;

using AlteTor.Universe;

/// <summary>
/// One of the probe's traffic ships: a flat circular orbit on its own radius, angular
/// speed and phase.
/// </summary>
public readonly record struct ShipOrbit(
    Double3 Center,
    double Radius,
    double AngularSpeed,
    double Phase,
    int Design);
