using AlteTor.Universe;

namespace AlteTor.Stage.Placeholder;

/// <summary>
/// A known star's placeholder system: a Sun-like star with five planets and four moons,
/// each body on an inclined circular orbit about its parent.
/// </summary>
public sealed class PlaceholderSystem
{
    public const double SunGm = 1.32712440018e20;

    private const double EarthGm = 3.986004418e14;
    private const double JupiterGm = 1.26686534e17;
    private const double Km = 1e3;
    private const double Au = 1.495978707e11;

    private readonly PlaceholderBody[] _bodies;

    private PlaceholderSystem(AlteTor.Universe.GalaxyStar star, PlaceholderBody[] bodies)
    {
        Star = star;
        _bodies = bodies;
    }

    public AlteTor.Universe.GalaxyStar Star { get; }

    public Double3 StarPosition => new(Star.X, Star.Y, Star.Z);

    public string Code => Star.Code;

    public double StarRadiusM => 6.96e8;

    public double StarTemperatureK => 5780;

    public IReadOnlyList<PlaceholderBody> Bodies => _bodies;

    /// <summary>
    /// Where the jump arcs come down: a quarter beyond the outermost planet's orbit,
    /// and never nearer than ten AU.
    /// </summary>
    public double JumpRadiusM =>
        Math.Max(1.495978707e12, 1.25 * _bodies.Where(body => !body.IsMoon).Max(body => body.OrbitRadiusM));

    /// <summary>
    /// Display sizes and orbit radii, spread between the innermost planet's orbit and the
    /// jump radius.
    /// </summary>
    public SystemDisplay Display()
    {
        var domain = new DisplayCurve(
            _bodies.Where(body => !body.IsMoon).Min(body => body.OrbitRadiusM),
            JumpRadiusM);

        var bodies = new List<DisplayBody>();

        bodies.AddRange(_bodies.Select(body => new DisplayBody(body.Parent, body.RadiusM, body.OrbitRadiusM)));

        return new SystemDisplay(domain, bodies);
    }

    /// <summary>
    /// What the stage draws: the star at its galactic position with its radius, and the
    /// bodies' display.
    /// </summary>
    public SystemView View() =>
        new(new SplitLocation(StarPosition, Double3.Zero), StarRadiusM, Display());

    /// <summary>
    /// positions must hold at least one slot per body and is filled in Bodies order.
    /// </summary>
    public void PositionsAt(double t, Span<Double3> positions)
    {
        for (var i = 0; i < _bodies.Length; i++)
        {
            positions[i] = PositionOf(i, t);
        }
    }

    public int HomeBody => Array.FindIndex(_bodies, body => body.Kind == BodyKind.Terran);

    public static PlaceholderSystem Create(GalaxyStar star)
    {
        return Create(new AlteTor.Universe.GalaxyStar(
            star.Code, star.Index + 1, star.Position.X, star.Position.Y, star.Position.Z,
            star.Class, star.Component));
    }

    /// <summary>
    /// The system of five planets, the home planet with one moon and the gas giant with
    /// three, each body named by the star's code and a suffix.
    /// </summary>
    public static PlaceholderSystem Create(AlteTor.Universe.GalaxyStar star)
    {
        var code = star.Code;
        var bodies = new List<PlaceholderBody>();

        int Rocky(string suffix, BodyKind kind, double radiusKm,
            double au, double phase, double inclinationDeg, double nodeDeg, double dayHours)
        {
            var orbit = au * Au;
            // Seeds follow insertion order, e.g. the third body gets 2 * 7919 + 17 = 15855;
            // reordering the calls reseeds later bodies.
            var root = bodies.Count * 7919 + 17;
            bodies.Add(new PlaceholderBody(
                code + " " + suffix, kind,
                radiusKm * Km, -1, orbit, Period(orbit, SunGm), phase,
                inclinationDeg * Math.PI / 180, nodeDeg * Math.PI / 180, dayHours, (uint)root));

            // The returned index lets moons name their parent, so a moon must be added after its
            // planet.
            return bodies.Count - 1;
        }

        void Moon(int parent, string suffix, double radiusKm, double orbitKm,
            double parentGm, double phase, double inclinationDeg, BodyKind kind)
        {
            var parentBody = bodies[parent];
            var orbit = orbitKm * Km;
            var radius = radiusKm * Km;
            var root = bodies.Count * 7919 + 17;
            // A moon's code adds its suffix with no space; its day equals its orbital period.
            bodies.Add(new PlaceholderBody(
                parentBody.Code + suffix, kind, radius, parent, orbit,
                Period(orbit, parentGm), phase, inclinationDeg * Math.PI / 180, 0.7,
                Period(orbit, parentGm) / 3600, (uint)root));
        }

        // Call order sets the indexes: b 0, c 1, its moon 2, d 3, e 4, e's moons 5 to 7, f 8.
        Rocky("b", BodyKind.Rocky, 2600, 0.42, 0.4, 3.4, 40, 1400);
        var home = Rocky("c", BodyKind.Terran, 6371, 1, 1.25, 0, 0, 24);
        Moon(home, "1", 1737, 384400, EarthGm, 2.2, 5.1, BodyKind.Rocky);
        Rocky("d", BodyKind.Desert, 3390, 1.52, 2.6, 1.85, 50, 24.6);
        var giant = Rocky("e", BodyKind.GasGiant, 69911, 5.2, 4.1, 1.3, 100, 9.9);

        Moon(giant, "1", 1560, 671000, JupiterGm, 0.8, 0.5, BodyKind.Ice);
        Moon(giant, "2", 2634, 1070000, JupiterGm, 3, 0.2, BodyKind.Rocky);
        Moon(giant, "3", 2410, 1883000, JupiterGm, 5, 0.3, BodyKind.Ice);
        Rocky("f", BodyKind.IceGiant, 24800, 14, 5.4, 0.8, 130, 16);

        return new PlaceholderSystem(star, bodies.ToArray());
    }

    public PlaceholderBody? Find(string code) =>
        _bodies.FirstOrDefault(body => string.Equals(body.Code, code, StringComparison.Ordinal));

    public int IndexOfAddressArg(string arg) =>
        Array.FindIndex(_bodies, body => string.Equals(body.AddressArg, arg, StringComparison.Ordinal));

    /// <summary>
    /// A body's position at <paramref name="t"/>: its orbit's offset added to its parent's
    /// position, so a moon's orbit lies about its planet.
    /// </summary>
    public Double3 PositionOf(int index, double t)
    {
        var body = _bodies[index];
        var offset = OrbitOffset(body, t);

        // Parents are planets with Parent -1, so the recursion goes at most one level deep.
        return body.Parent < 0 ? offset : PositionOf(body.Parent, t) + offset;
    }

    /// <summary>
    /// Kepler's third law for a circular orbit: at 1 AU about the Sun this gives about 3.156e7 s,
    /// one year.
    /// </summary>
    public static double Period(double radiusM, double gm) => Math.Tau * Math.Sqrt(radiusM * radiusM * radiusM / gm);

    private static Double3 OrbitOffset(PlaceholderBody body, double t)
    {
        // A circle in the plane tilted by the inclination about the node's direction.
        var turns = t / body.PeriodSeconds % 1;
        var angle = body.Phase + turns * 2 * Math.PI;
        // node and inclined are perpendicular unit vectors; with zero inclination the orbit lies
        // in X–Z, matching the galaxy's plane.
        var node = new Double3(Math.Cos(body.Node), 0, Math.Sin(body.Node));
        var inclined = new Double3(
            -Math.Sin(body.Node) * Math.Cos(body.Inclination),
            Math.Sin(body.Inclination),
            Math.Cos(body.Node) * Math.Cos(body.Inclination));

        return (node * Math.Cos(angle) + inclined * Math.Sin(angle)) * body.OrbitRadiusM;
    }
}
