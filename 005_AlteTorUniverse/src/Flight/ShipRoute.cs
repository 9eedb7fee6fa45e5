namespace AlteTor.Universe.Flight;

/// <summary>
/// One immutable route version: segments, attitude, masses, events and phases.
/// The definitive wording is rfc/0002 §11.
/// </summary>
/// <param name="ShipId">Identifier of the ship this route drives.</param>
/// <param name="Version">Version of this route; increments on every plan change.</param>
/// <param name="SpecVersion">Version of the route format the file was written in.</param>
/// <param name="DataVersion">Version of the universe data the numbers were produced from.</param>
/// <param name="ValidFromUt">Moment the route begins to describe the ship.</param>
/// <param name="ValidToUt">Moment the route stops describing the ship, or <see langword="null"/> for open.</param>
/// <param name="Criterion">Why this route was chosen — the documented key, no free text.</param>
/// <param name="System">Identifier of the system the route opens in.</param>
/// <param name="Flight">Rules and tolerances the numbers are held against.</param>
/// <param name="Segments">Path segments in route order.</param>
/// <param name="Attitude">Attitude segments, each one active while it covers the moment asked.</param>
/// <param name="Masses">Mass of the ship by moment; the last one holds the whole route.</param>
/// <param name="Events">High-level events of the flight.</param>
/// <param name="Phases">Flight phases of the route.</param>
public sealed record ShipRoute(
    string ShipId,
    int Version,
    int SpecVersion,
    string DataVersion,
    double ValidFromUt,
    double? ValidToUt,
    Criterion Criterion,
    string System,
    FlightNumbers Flight,
    IReadOnlyList<PathSegment> Segments,
    IReadOnlyList<AttitudeSegment> Attitude,
    IReadOnlyList<RouteMass> Masses,
    IReadOnlyList<RouteEvent> Events,
    IReadOnlyList<RoutePhase> Phases);

/// <summary>
/// A route read at one moment: where the ship is, where it points, what drives it, and what it weighs.
/// </summary>
public readonly record struct FlightState(
    double T,
    string System,
    string Frame,
    int Segment,
    Double3 R,
    Double3 V,
    Attitude Attitude,
    bool Engine,
    bool Rcs,
    double Felt,
    ShipMasses? Mass,
    PhaseMode? Phase);

/// <summary>
/// Reads a <see cref="ShipRoute"/> at a moment; specification rfc/0002 §11.
/// </summary>
public static class RouteEvaluator
{
    /// <summary>
    /// Computes where the ship is, where it points and what it weighs at moment <paramref name="t"/>,
    /// giving each segment its own system and frame (rfc/0002 §11).
    /// </summary>
    /// <param name="route">Route to read; non-null.</param>
    /// <param name="t">Moment in UT seconds.</param>
    /// <param name="world">Provider the path segments evaluate against; non-null.</param>
    /// <returns>State at <paramref name="t"/>.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="route"/> or <paramref name="world"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="t"/> lies before the route opens, or the route has no segment or attitude there.</exception>
    public static FlightState StateAt(ShipRoute route, double t, IFlightWorld world)
    {
        ArgumentNullException.ThrowIfNull(route);
        ArgumentNullException.ThrowIfNull(world);

        var system = route.System;
        var segment = -1;
        var items = route.Segments;
        // Jumps and timed segments are read in list order. Every jump at or before t switches the
        // system, so the last one started decides.
        for (var i = 0; i < items.Count; i++)
        {
            if (items[i] is JumpSegment jump)
            {
                if (jump.T <= t) system = jump.ToSystem;
            }
            else if (items[i] is TimedSegment timed && timed.T0 <= t)
            {
                segment = i;
            }
        }

        // The last timed segment that has started wins, even if an earlier one still covers t. Its
        // end is exclusive, so t equal to T1 throws. A t before the route opens leaves segment at
        // -1 and throws too.
        if (segment < 0 || items[segment] is not TimedSegment current || current.T1 <= t)
        {
            throw new ArgumentOutOfRangeException(nameof(t), t, "The route has no segment at this moment.");
        }

        // The path is evaluated in the system reached after jumps, not the one the route opens in.
        var positional = PathEvaluator.At(current, t, world, system);

        var attitudes = route.Attitude;
        var last = LastStarted(attitudes, t);
        // Same rule as segments: the latest-starting attitude must still cover t, with an
        // exclusive end.
        if (last < 0 || attitudes[last].T1 <= t)
        {
            throw new ArgumentOutOfRangeException(nameof(t), t, "The route has no attitude at this moment.");
        }

        // Attitude receives the evaluated position, so pointing may depend on where the ship is.
        var state = AttitudeEvaluator.At(attitudes[last], new AttitudeInputs(t, positional, system, world, route.Flight));

        PhaseMode? phase = null;
        var phases = route.Phases;
        var active = LastStarted(phases, t);
        // A missing or ended phase yields null rather than throwing.
        if (active >= 0 && !(phases[active].T1 <= t))
        {
            phase = phases[active].Mode;
        }

        return new FlightState(
            t,
            system,
            positional.Frame,
            segment,
            positional.R,
            positional.V,
            state.Attitude,
            positional.Engine,
            positional.Rcs || state.Rcs,
            positional.Felt,
            MassAt(route.Masses, t),
            phase);
    }

    /// <remarks>Attitude segments may overlap, later ones switching earlier ones off.</remarks>
    private static int LastStarted(IReadOnlyList<AttitudeSegment> items, double t)
    {
        var result = -1;
        for (var i = 0; i < items.Count; i++)
        {
            if (items[i].T0 <= t)
            {
                result = i;
            }
        }

        return result;
    }

    private static int LastStarted(IReadOnlyList<RoutePhase> items, double t)
    {
        var result = -1;
        for (var i = 0; i < items.Count; i++)
        {
            if (items[i].T0 <= t)
            {
                result = i;
            }
        }

        return result;
    }

    /// <remarks>Before the first point, after the last and off to one side of a step it holds the value; between them it interpolates.</remarks>
    private static ShipMasses? MassAt(IReadOnlyList<RouteMass> masses, double t)
    {
        if (masses.Count == 0)
        {
            return null;
        }

        var index = 0;
        // Advances to the last point at or before t. A t before the first point keeps index 0 and
        // takes the early return.
        while (index + 1 < masses.Count && masses[index + 1].T <= t)
        {
            index++;
        }

        var before = masses[index];
        if (index + 1 >= masses.Count || t <= before.T)
        {
            return before.Masses;
        }

        var after = masses[index + 1];
        // Here before.T < t < after.T, so the divisor is always positive. Example: totals of 500
        // at T=100 and 400 at T=200 give 450 at t=150.
        var blend = (t - before.T) / (after.T - before.T);
        return new ShipMasses(
            before.Masses.Total + ((after.Masses.Total - before.Masses.Total) * blend),
            before.Masses.Prop + ((after.Masses.Prop - before.Masses.Prop) * blend),
            before.Masses.JumpFuel + ((after.Masses.JumpFuel - before.Masses.JumpFuel) * blend));
    }
}
