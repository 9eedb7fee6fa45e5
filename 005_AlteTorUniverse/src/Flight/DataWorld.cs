namespace AlteTor.Universe.Flight;

// The world as a data file describes it.  Everything here lives on a rail,
// so nothing needs simulating and the states are analytic at any time;
// parent chains compose recursively (a moon's state is its primary's plus
// the moon's own orbit), so chains are as deep as the data says.
public sealed class DataWorld : IFlightWorld {
    /// <summary>
    /// Ids compare ordinally, so case matters: "Moon" and "moon" are different entries.
    /// </summary>
    private readonly Dictionary<string, SystemData> systems
        = new Dictionary<string, SystemData>(StringComparer.Ordinal);
    private readonly Dictionary<string, BodyData> bodies
        = new Dictionary<string, BodyData>(StringComparer.Ordinal);
    private readonly Dictionary<string, StationData> stations
        = new Dictionary<string, StationData>(StringComparer.Ordinal);
    private readonly Dictionary<string, KnotShape> shapes
        = new Dictionary<string, KnotShape>(StringComparer.Ordinal);

    public DataWorld(WorldData data) {
        ArgumentNullException.ThrowIfNull(data);
        // First occurrence of an id wins.
        foreach (var s in data.Systems) systems.TryAdd(s.Id, s);
        foreach (var b in data.Bodies) bodies.TryAdd(b.Id, b);
        foreach (var s in data.Stations) stations.TryAdd(s.Id, s);
        foreach (var s in data.Shapes) shapes.TryAdd(s.Id, s.Shape);
    }

    /// The central body of a system.  ArgumentException if unknown.
    public string Star(string system) => Lookup(systems, system, "system").Star;

    /// The bodies in the system's gravity, in the data's order.
    public IReadOnlyList<string> GravitySources(string system)
        => Lookup(systems, system, "system").Gravity;

    /// Gravitational parameter of a body.  ArgumentException if unknown.
    public double Mu(string body) => Lookup(bodies, body, "body").Mu;

    public double Radius(string body) => Lookup(bodies, body, "body").Radius;

    /// Composition is recursive, so chains may be as long as the data
    /// declares.
    public StateVector BodyState(string body, double t) {
        var b = Lookup(bodies, body, "body");
        // A body without a parent or an orbit sits at the origin, at rest, as the root of its
        // chain.
        if (b.Parent is null || b.Orbit is null)
            return new StateVector(Double3.Zero, Double3.Zero);
        var o = b.Orbit.Value;
        var parent = BodyState(b.Parent, t);
        // The orbit runs around the parent's mass and takes t scaled by 1/1000, so t = 5000 gives
        // 5.
        var rel = new CircularOrbit(o.Radius, o.Normal, o.Ref,
                                    Mu(b.Parent)).At(t / 1000.0);
        return new StateVector(parent.R + rel.R, parent.V + rel.V);
    }

    public SurfaceFrame SurfaceFrame(string body, double t) {
        // The body must have spin data; without it, reading the axis throws.
        var spin = Lookup(bodies, body, "body").Spin!.Value;
        var a = Vec3.Unit(spin.Axis);
        // Project x0 on to the equatorial plane so the frame is orthonormal
        // whatever the data wrote.
        var ex = Vec3.Unit(spin.X0 - a * Double3.Dot(a, spin.X0));
        var ey = Double3.Cross(ex, a);
        double turns = t / 1000.0 / spin.Period;
        // Keeping only the fractional turn keeps the angle in [0, 2π); 2.25 turns gives π/2.
        double angle = 2 * Math.PI * (turns - Math.Floor(turns));
        double c = Math.Cos(angle), s = Math.Sin(angle);
        var x = ex * c - ey * s;
        var y = ey * c + ex * s;
        // Angular velocity is one full turn per period, along the axis.
        return new SurfaceFrame(x, a, y, a * (2 * Math.PI / spin.Period));
    }

    public string? StationBody(string station) => Lookup(stations, station, "station").Body;

    public StateVector StationState(string station, double t) {
        var s = Lookup(stations, station, "station");
        // This state is relative to the station's body; add that body's state for a world
        // position.
        var o = s.Orbit;
        return new CircularOrbit(o.Radius, o.Normal, o.Ref,
                                 Mu(s.Body)).At(t / 1000.0);
    }

    /// Stations have no attitude in this game: ports are positions relative
    /// to the station, as the data gives them.
    public Double3 Port(string station, int port) {
        var ports = Lookup(stations, station, "station").Ports;
        // A port index must lie in [0, Count).
        if (port < 0 || port >= ports.Count)
            throw new ArgumentOutOfRangeException(nameof(port), port,
                                                  $"Station {station} has no such port.");
        return ports[port];
    }

    public KnotShape Shape(string id) => Lookup(shapes, id, "shape");

    /// <summary>
    /// CallerArgumentExpression puts the caller's argument name, such as "station", in the
    /// exception.
    /// </summary>
    private static T Lookup<T>(Dictionary<string, T> items, string id, string what,
                               [System.Runtime.CompilerServices.CallerArgumentExpression(nameof(id))]
                               string parameter = "")
        => items.TryGetValue(id, out var item)
            ? item
            : throw new ArgumentException($"no {what} {id} in this world", parameter);
}
