/*
 * Reads a two-body world and a ship route from JSON and evaluates the route at given times. The
 * route is attached to the Earth's surface until one million seconds and then coasts on a Kepler
 * arc. RouteEvaluator.StateAt picks the segment, attitude rule, mass and phase that apply at each
 * time. Positions and velocities are compared with the Earth's state from the same DataWorld.
 */
using System.Text.Json;
using AlteTor.Universe;
using AlteTor.Universe.Flight;
using Xunit;

namespace AlteTor.Tests.Universe;

public sealed class FlightTests
{
    /// <summary>
    /// The Sun and an Earth on an orbit of radius one astronomical unit in the y = 0 plane, both
    /// spinning about +y, the Earth once per sidereal day of 86,164 s.
    /// </summary>
    private const string World = """
        { "systems": [ { "id": "sol", "star": "sun", "gravity": [ "sun", "earth" ] } ],
          "bodies": [
            { "id": "sun", "mu": 1.32712440018e20, "radius": 6.96e8, "parent": null, "orbit": null,
              "spin": { "axis": [0, 1, 0], "x0": [1, 0, 0], "period": 2192832 } },
            { "id": "earth", "mu": 3.986004418e14, "radius": 6371000, "parent": "sun",
              "orbit": { "radius": 1.495978707e11, "normal": [0, 1, 0], "ref": [1, 0, 0] },
              "spin": { "axis": [0, 1, 0], "x0": [1, 0, 0], "period": 86164 } } ],
          "stations": [], "shapes": [] }
        """;

    /// <summary>
    /// The ship sits at latitude 0, longitude 0 until 1e6 s, then coasts from 7,000 km, where
    /// √(μ/r) = √(3.986e14 / 7e6) ≈ 7,546.05 m/s, the speed of a circular orbit.
    /// </summary>
    private const string Route = """
        { "shipId": "s1", "version": 1, "specVersion": 1, "dataVersion": "1", "validFromUt": 0,
          "validToUt": null, "criterion": "least_time", "system": "sol",
          "flight": { "thrust": 0, "ve": 0, "crewCap": 0, "omega": 0, "alpha": 0 },
          "segments": [
            { "kind": "attached", "t0": 0, "t1": 1000000, "body": "earth", "lat": 0, "lon": 0, "heading": 0 },
            { "kind": "kepler", "t0": 1000000, "t1": null, "frame": "earth",
              "r0": [7000000, 0, 0], "v0": [0, 0, -7546.053290107542], "mu": 3.986004418e14 } ],
          "attitude": [
            { "kind": "hold", "t0": 0, "t1": 1000000, "nose": [0, 1, 0], "up": [1, 0, 0], "frame": "surface:earth" },
            { "kind": "track", "t0": 1000000, "t1": null, "nose": "prograde", "up": "radialOut" } ],
          "masses": [ { "t": 0, "total": 500, "prop": 100, "jumpFuel": 0 },
                      { "t": 1000000, "total": 400, "prop": 0, "jumpFuel": 0 } ],
          "events": [ { "t": 1000000, "kind": "departed" } ],
          "phases": [ { "t0": 0, "t1": 1000000, "mode": "landed" }, { "t0": 1000000, "t1": null, "mode": "parking" } ] }
        """;

    [Fact]
    public void A_route_read_over_time_lands_then_coasts_on_its_conic_facing_prograde()
    {
        var world = new DataWorld(FlightJson.ReadWorld(JsonDocument.Parse(World).RootElement));
        var route = FlightJson.ReadRoute(JsonDocument.Parse(Route).RootElement);

        // Halfway through the attached segment.
        var landed = RouteEvaluator.StateAt(route, 500_000, world);
        var earth = world.BodyState("earth", 500_000);
        Assert.Equal(PhaseMode.Landed, landed.Phase);
        // Relative to the Earth the ship is on the surface, at a radius of 6,371 km.
        Assert.Equal(6_371_000, (landed.R - earth.R).Length, 1e-3);
        // The pad turns with the planet: its speed over the earth is the equator's.
        Assert.Equal(2 * Math.PI * 6_371_000 / 86_164, (landed.V - earth.V).Length, 1e-6);
        // The hold nose [0, 1, 0] is given in the surface frame, so it matches that frame's Y
        // axis.
        Assert.Equal(world.SurfaceFrame("earth", 500_000).Y, landed.Attitude.Nose);
        // Halfway between the 500 and 400 entries the total is 450, so the mass is interpolated
        // between them.
        Assert.Equal(450, landed.Mass!.Value.Total, 1e-9);

        // A quarter of the 5,828 s orbit later the ship is a quarter turn on, still 7,000 km out.
        double quarter = 1_000_000 + 1000 * Math.PI / 2 * Math.Sqrt(Math.Pow(7e6, 3) / 3.986004418e14);
        var coasting = RouteEvaluator.StateAt(route, quarter, world);
        var rel = coasting.R - world.BodyState("earth", quarter).R;
        Assert.Equal(PhaseMode.Parking, coasting.Phase);
        // The circular arc keeps the 7,000 km radius.
        Assert.Equal(7e6, rel.Length, 1e-3);
        Assert.Equal(-7e6, rel.Z, 1);
        var prograde = Vec3.Unit(coasting.V - world.BodyState("earth", quarter).V);
        // Tracking prograde puts the nose along the velocity relative to the Earth, so the dot
        // product is 1.
        Assert.Equal(1, Double3.Dot(prograde, coasting.Attitude.Nose), 1e-9);
        // Past the last mass entry the total stays at 400.
        Assert.Equal(400, coasting.Mass!.Value.Total);
        // A time before the route's first segment is refused.
        Assert.Throws<ArgumentOutOfRangeException>(() => RouteEvaluator.StateAt(route, -1, world));
    }
}
