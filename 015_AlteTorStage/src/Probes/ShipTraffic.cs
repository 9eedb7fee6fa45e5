namespace AlteTor.Stage.Probes;

using AlteTor.Universe;

/// <summary>
/// The probe's fleet: deterministic orbits about their centre, advanced analytically
/// by the simulation time so the sorted traffic can be checked frame by frame.
/// </summary>
public sealed class ShipTraffic(IReadOnlyList<ShipOrbit> ships)
{
    /// <summary>
    /// The orbits are copied here, so later changes to the caller's list never reach the traffic.
    /// </summary>
    private readonly ShipOrbit[] _ships = [.. ships];

    public int Count => _ships.Length;
    public int Design(int ship) => _ships[ship].Design;

    /// <returns>
    /// Position and unit heading at simulation time <paramref name="t"/>: the orbit's
    /// bearing runs with the time, and the hull points along the tangent.
    /// </returns>
    public (Double3 Position, Double3 Heading) At(int ship, double t)
    {
        var orbit = _ships[ship];
        var phase = orbit.Phase + orbit.AngularSpeed * t;
        // The heading is the position's derivative over the phase, so it points along the motion
        // only for a positive AngularSpeed. It is unit length whatever the radius.
        var (sin, cos) = Math.SinCos(phase);

        return (
            orbit.Center + new Double3(orbit.Radius * cos, 0, orbit.Radius * sin),
            new(-sin, 0, cos));
    }
}
