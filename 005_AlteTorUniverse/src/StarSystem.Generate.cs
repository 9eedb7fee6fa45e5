namespace AlteTor.Universe;

public sealed partial class StarSystem
{
    /// <summary>Orbital arc slots, 1 to 10.</summary>
    private const int Slots = 10;

    /// <summary>Each slot's orbit lies this many times farther out than the one inside it.</summary>
    private const double SlotSpacing = 1.7;

    /// <summary>
    /// The system of <paramref name="name"/>: the star, its planets in their slots with their
    /// moons, the belt, the station and the jump point.
    /// </summary>
    /// <remarks>
    /// The seed is <see cref="Fnv1a"/> over <c>"ar-system:" + name</c>, and the draws are taken
    /// in a fixed order: the star's mass, the inner orbit, the planet count, ten slot draws, three
    /// belt draws, the jump angle, then per planet one orbit jitter, sixteen planet draws and five
    /// per moon. Adding or moving a draw changes every later body.
    /// </remarks>
    public static StarSystem Generate(string name, StarClass starClass, GalaxyComponent component,
        GeneratorRules rules)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(rules);
        var seed = Fnv1a.Hash32(SeedPrefix + name);
        var rng = new Mulberry32(seed);

        // Main-sequence masses in solar masses; luminosity, radius and temperature follow from
        // the mass, so a G star of one solar mass shines at 1 L☉ and 5772 K.
        var (low, high) = starClass switch
        {
            StarClass.OB => (2.2, 6.0),
            StarClass.G => (0.85, 1.15),
            StarClass.K => (0.55, 0.85),
            _ => (0.15, 0.55),
        };
        var mass = low + (high - low) * rng.Next();
        var luminosity = mass < 0.43 ? 0.23 * Math.Pow(mass, 2.3) : Math.Pow(mass, 4);
        var radius = Math.Pow(mass, 0.8);
        var teff = 5772 * Math.Sqrt(Math.Sqrt(luminosity / (radius * radius)));
        var star = new Star(name, seed, starClass, component, mass, luminosity, radius, teff);

        // The first slot sits at a fifth of the distance where a body gets Earth's sunlight.
        var innerAu = 0.2 * Math.Sqrt(luminosity) * (0.8 + 0.4 * rng.Next());
        var planetCount = 2 + (int)Math.Floor(rng.Next() * 7);
        // A Fisher–Yates shuffle of the slots: the first planetCount hold planets and the next
        // one the belt, if the system has one.
        var slots = new int[Slots];
        for (var i = 0; i < Slots; i++) slots[i] = i + 1;
        for (var i = 0; i < Slots; i++)
        {
            var j = i + (int)Math.Floor(rng.Next() * (Slots - i));
            (slots[i], slots[j]) = (slots[j], slots[i]);
        }
        var hasBelt = rng.Next() < 0.5;
        var particles = 400 + (int)Math.Floor(rng.Next() * 600);
        var particleSeed = (uint)(rng.Next() * 4294967296.0);
        var jumpAngleDeg = 360 * rng.Next();

        var sqrtSqrtL = Math.Sqrt(Math.Sqrt(luminosity));
        // Heavier stars keep more gas giants beyond the frost line.
        var gasFrozen = Math.Min(0.75, 0.3 + 0.35 * mass);
        var compFactor = component switch
        {
            GalaxyComponent.Core => 1.3,
            GalaxyComponent.Bar => 1.2,
            GalaxyComponent.Arm => 1.1,
            _ => 1.0,
        };

        var planetSlots = slots[..planetCount];
        Array.Sort(planetSlots);
        var planets = new Planet[planetCount];
        Span<double> q = stackalloc double[16];
        for (var k = 0; k < planetCount; k++)
        {
            var a = SlotAu(innerAu, planetSlots[k]) * (0.95 + 0.1 * rng.Next());
            for (var j = 0; j < q.Length; j++) q[j] = rng.Next();
            var (planet, moonCount) = DrawPlanet(name, k, planetSlots[k], a, q, starClass, mass,
                sqrtSqrtL, gasFrozen, compFactor, rules);
            planets[k] = planet with { Moons = DrawMoons(planet, moonCount, rng) };
        }

        Belt? belt = null;
        if (hasBelt)
        {
            var a = SlotAu(innerAu, slots[planetCount]);
            belt = new Belt(slots[planetCount], 0.8 * a, 1.2 * a, particles, particleSeed);
        }

        // The station circles the first planet at three of its radii.
        var host = planets[0];
        var stationA = 3 * host.RadiusEarth * EarthRadiusM;
        var station = new Station(name + " Station", 0, new Orbit(3, 0, host.TiltDeg, host.EquatorNodeDeg,
            0, 0, 2 * Math.PI * Math.Sqrt(stationA * stationA * stationA / (GmEarth * host.MassEarth))));

        // The jump point lies a quarter beyond the outermost orbit.
        var outermost = Math.Max(planets[^1].Orbit.A, belt?.Outer ?? 0);
        return new StarSystem(star, planets, belt, station, innerAu, 1.25 * outermost, jumpAngleDeg);
    }

    private static double SlotAu(double innerAu, int slot) => innerAu * Math.Pow(SlotSpacing, slot - 1);
}
