/*
 * Holds a generated star system: its star, planets, optional belt, station and jump point. The
 * public Generate overload forwards to the one taking rules, with GeneratorRules.Prototype.
 * DrawPlanet turns one span of draws q into a planet and a moon count. It uses PlanetTypeOf to
 * pick a type from the equilibrium-temperature band, and Looks to pick a palette. DrawMoons then
 * consumes five Mulberry32 draws per moon. Belt particles are not stored; BeltParticles rebuilds
 * them from the belt's own seed. Reordering or adding any draw shifts every value drawn after it.
 */
namespace AlteTor.Universe;

/// <summary>
/// A regenerable draw over a frozen RNG order.
/// </summary>
public sealed partial class StarSystem
{
    public const double SecondsPerDay = 86_400;
    public const double DaysPerYear = 365.25;
    public const double TidalLockDays = 20;
    public const double EarthRadiusM = 6_371_000;
    public const double EarthRadiusKm = 6_371;
    /// <summary>
    /// Earth's GM in m³/s². Scaled by a planet's Earth-mass count, it gives the GM used for moon
    /// periods.
    /// </summary>
    public const double GmEarth = 3.986004418e14;
    public const double IcyMoonsBelowTeq = 170;

    private StarSystem(Star star, IReadOnlyList<Planet> planets, Belt? belt, Station station,
        double innerAu, double jumpRadiusAu, double jumpAngleDeg)
    {
        Star = star;
        Planets = planets;
        Belt = belt;
        Station = station;
        InnerAu = innerAu;
        JumpRadiusAu = jumpRadiusAu;
        JumpAngleDeg = jumpAngleDeg;
    }

    public Star Star { get; }
    public IReadOnlyList<Planet> Planets { get; }
    public Belt? Belt { get; }
    public Station Station { get; }
    public double InnerAu { get; }
    public double JumpRadiusAu { get; }
    public double JumpAngleDeg { get; }

    public static StarSystem Generate(string name, StarClass starClass, GalaxyComponent component) =>
        Generate(name, starClass, component, GeneratorRules.Prototype);

    public const string SeedPrefix = "ar-system:";

    /// <summary>Orbital period in days from Kepler's third law (a in AU, star mass in solar masses).</summary>
    internal static double YearDays(double a, double starMass) =>
        DaysPerYear * Math.Sqrt(a * a * a / starMass);

    /// <summary>
    /// The particles come back identical on each call because the generator is re-seeded from
    /// ParticleSeed. With no belt, an empty array is returned.
    /// </summary>
    public IReadOnlyList<BeltParticle> BeltParticles()
    {
        var belt = Belt;
        if (belt is null) return Array.Empty<BeltParticle>();
        var rng = new Mulberry32(belt.ParticleSeed);
        var particles = new BeltParticle[belt.ParticleCount];
        for (var i = 0; i < particles.Length; i++)
        {
            // Every particle takes exactly eight draws in this order, even where fewer would do,
            // so particle i depends only on the seed and i.
            var ru1 = rng.Next(); var ru2 = rng.Next(); var ru3 = rng.Next(); var ru4 = rng.Next();
            var ru5 = rng.Next(); var ru6 = rng.Next(); var ru7 = rng.Next(); var ru8 = rng.Next();
            // Averaging two draws concentrates particles toward the middle of the belt rather than
            // spreading them evenly.
            var a = belt.Inner + (belt.Outer - belt.Inner) * ((ru1 + ru2) / 2);
            var periodDays = YearDays(a, Star.Mass);
            particles[i] = new BeltParticle(
                new Orbit(a, 0.06 * ru3, 5 * ru4, 360 * ru5, 360 * ru6, 360 * ru7, periodDays * SecondsPerDay),
                0.4 + 0.6 * ru8);
        }
        return particles;
    }

    private static (Planet Planet, int MoonCount) DrawPlanet(
        string starName, int k, int slot, double a, ReadOnlySpan<double> q,
        StarClass starClass, double starMass, double sqrtSqrtL, double gasFrozen,
        double compFactor, GeneratorRules rules)
    {
        // Each q index feeds one property, so the span must hold at least sixteen draws
        // (q[0]..q[15]).
        var b = 0.005 + 0.18 * q[0] * q[0];
        var periodDays = YearDays(a, starMass);
        var orbit = new Orbit(a, b, 3.5 * q[1] * q[1], 360 * q[2], 360 * q[3], 360 * q[4],
            periodDays * SecondsPerDay);
        // With sqrtSqrtL = 1, a = 1 AU gives 278.6 K, and a = 4 AU gives 139.3 K.
        var teq = 278.6 * sqrtSqrtL / Math.Sqrt(a);
        var type = PlanetTypeOf(teq, q[5], starClass, gasFrozen, rules);

        var r = type switch
        {
            PlanetType.Rocky => 0.35 + 1.25 * q[6],
            PlanetType.Desert => 0.45 + 1.15 * q[6],
            PlanetType.Volcanic => 0.40 + 1.40 * q[6],
            PlanetType.Ocean => 0.80 + 1.00 * q[6],
            PlanetType.Ice => 0.30 + 1.90 * q[6] * q[6],
            _ => 3.6 + 8.4 * q[6],
        };
        var density = type switch
        {
            PlanetType.Ice => 0.30 + 0.25 * q[7],
            PlanetType.Gas => 0.12 + 0.20 * q[7],
            _ => 0.75 + 0.35 * q[7],
        };
        // Mass scales as density·r³ and gravity as density·r. An Ocean world with r = 1 and
        // density 1 gets mass 1 and gravity 1.
        var mass = density * r * r * r;
        var gravity = density * r;

        (Atmosphere Gas, double Pressure) atm = type switch
        {
            PlanetType.Gas => (Atmosphere.H2He, 0),
            PlanetType.Volcanic => (Atmosphere.So2, 2 + 88 * q[8]),
            PlanetType.Ocean => (Atmosphere.N2O2, 0.5 + 2 * q[8]),
            PlanetType.Desert => (Atmosphere.Co2, 0.01 + 1.50 * q[8] * q[8]),
            PlanetType.Rocky => q[8] < 0.55
                ? (Atmosphere.None, 0)
                : (Atmosphere.Co2, (q[8] - 0.55) * 0.4),
            _ => q[8] < 0.5
                ? (Atmosphere.None, 0)
                : (Atmosphere.N2Ch4, (q[8] - 0.5) * 3),
        };
        var gas = atm.Gas;
        var pressure = atm.Pressure;
        // Low-gravity solid bodies lose their atmosphere. An Ice body with r = 0.3 and density 0.3
        // has gravity 0.09, so it ends with no gas and zero pressure.
        if (type != PlanetType.Gas && gravity < 0.25)
        {
            gas = Atmosphere.None;
            pressure = 0;
        }

        var gGas = gas switch
        {
            Atmosphere.Co2 or Atmosphere.So2 => 0.09,
            Atmosphere.N2O2 => 0.035,
            Atmosphere.N2Ch4 => 0.03,
            _ => 0,
        };
        // A greenhouse boost grows with the square root of pressure. CO2 at pressure 4 gives teq ×
        // (1 + 0.09 × 2) = 1.18·teq.
        var tsurf = teq * (1 + gGas * Math.Sqrt(pressure));
        // The only non-hostile case is an Ocean world with N2O2 air, surface temperature 260–315
        // and gravity 0.5–1.5.
        var hostile = !(type == PlanetType.Ocean && gas == Atmosphere.N2O2
                        && tsurf >= 260 && tsurf <= 315 && gravity >= 0.5 && gravity <= 1.5);

        var (tMin, tMax) = type switch
        {
            PlanetType.Ocean => (6d, 30d),
            PlanetType.Rocky => (8d, 35d),
            PlanetType.Desert => (10d, 40d),
            PlanetType.Ice => (15d, 55d),
            PlanetType.Gas => (TidalLockDays, 60d),
            _ => (50d, 100d),
        };
        // This value feeds only the yield hint, not Planet.DayHours. A non-hostile world halves
        // it.
        var dayHours = tMin + (tMax - tMin) * q[9];
        if (!hostile) dayHours *= 0.5;

        // Adding 0.5 and flooring rounds half up, and the result is clamped to 1..100. For
        // example, 20 × 1.3 = 26 gives floor(26.5) = 26.
        var yieldRaw = (int)Math.Floor(dayHours * compFactor + 0.5);
        var yieldHint = Math.Min(Math.Max(yieldRaw, 1), 100);

        // Bodies with an orbital period under ten days get no moons. A Gas giant always gets at
        // least one.
        var moonsCount = periodDays < 10 ? 0 : type switch
        {
            PlanetType.Gas => 1 + (int)Math.Floor(q[10] * 4),
            PlanetType.Ice => (int)Math.Floor(q[10] * 3),
            PlanetType.Volcanic => q[10] < 0.15 ? 1 : 0,
            _ => q[10] < 0.08 ? 2 : q[10] < 0.40 ? 1 : 0,
        };

        Ring? ring = type == PlanetType.Gas && q[11] < 0.45
            ? new Ring(1.30, 1.9 + 1.4 * q[11]) : null;

        var looks = Looks(type, teq);
        // Index 0 becomes 'b', index 1 becomes 'c', and so on.
        var letter = (char)('b' + k);
        // When the orbital period is shorter than TidalLockDays, the body's day equals its orbital
        // period converted to hours. LookSeed spreads q[15] over the 32-bit range, and the same
        // q[15] also selects the look.
        var planet = new Planet
        {
            Index = k, Letter = letter, Name = $"{starName} {letter}", Slot = slot,
            Type = type, Orbit = orbit,
            RadiusEarth = r, Density = density, MassEarth = mass, Gravity = gravity, Teq = teq,
            Tsurf = tsurf, Atmosphere = gas, Pressure = pressure, Hostile = hostile,
            YieldHint = yieldHint, Ring = ring,
            TiltDeg = 35 * q[12] * q[12], EquatorNodeDeg = 360 * q[13],
            DayHours = periodDays < TidalLockDays ? periodDays * 24
                : type == PlanetType.Gas ? 9 + 9 * q[14] : 10 + 50 * q[14],
            Look = looks[(int)Math.Floor(q[15] * looks.Length)],
            LookSeed = (uint)(q[15] * 4294967296.0),
            Moons = Array.Empty<Moon>(),
        };
        return (planet, moonsCount);
    }

    private static PlanetType PlanetTypeOf(double teq, double q5, StarClass starClass, double gasFrozen,
        GeneratorRules rules)
    {
        // Bands are tested from hottest down: ≥700, ≥380, ≥240, ≥IcyMoonsBelowTeq, then the cold
        // remainder.
        if (teq >= 700) return q5 < 0.05 ? PlanetType.Gas : q5 < 0.6 ? PlanetType.Volcanic : PlanetType.Rocky;
        if (teq >= 380) return q5 < 0.04 ? PlanetType.Gas
            : q5 < 0.35 ? PlanetType.Volcanic
            : q5 < 0.75 ? PlanetType.Desert : PlanetType.Rocky;
        if (teq >= 240)
        {
            var t = q5 < 0.05 ? PlanetType.Gas
                : q5 < 0.50 ? PlanetType.Ocean
                : q5 < 0.75 ? PlanetType.Desert : PlanetType.Rocky;
            if (starClass == StarClass.K && t == PlanetType.Ocean) t = PlanetType.Desert;
            // Ocean needs q5 ≥ 0.05. Under Prototype (0.3) an M-star world stays Ocean for q5 in
            // [0.05, 0.3), and under V1 (0.15) only for [0.05, 0.15). K stars never keep Ocean.
            if (starClass == StarClass.M && t == PlanetType.Ocean && q5 >= rules.RedDwarfOceanBelow) t = PlanetType.Desert;
            return t;
        }
        if (teq >= IcyMoonsBelowTeq) return q5 < 0.15 ? PlanetType.Gas
            : q5 < 0.45 ? PlanetType.Rocky
            : q5 < 0.70 ? PlanetType.Desert : PlanetType.Ice;
        // In the coldest band, gasFrozen alone sets the Gas share. Every other cold body becomes
        // Ice.
        return q5 < gasFrozen ? PlanetType.Gas : PlanetType.Ice;
    }

    /// <summary>
    /// Gas giants choose their palette by temperature, cold (&lt;110), temperate (&lt;500) or hot,
    /// and every other type has a fixed palette.
    /// </summary>
    private static string[] Looks(PlanetType type, double teq) => type switch
    {
        PlanetType.Rocky => new[] { "basalt", "regolith", "slate" },
        PlanetType.Desert => new[] { "dune", "rust", "salt" },
        PlanetType.Volcanic => new[] { "ember", "sulfur" },
        PlanetType.Ocean => new[] { "terran", "teal", "archipelago" },
        PlanetType.Ice => new[] { "glacier", "tholin", "frost" },
        _ => teq < 110 ? new[] { "neptunian", "uranian" }
            : teq < 500 ? new[] { "jovian", "saturnian", "ochre" }
            : new[] { "hot-jupiter" },
    };

    private static Moon[] DrawMoons(Planet planet, int count, Mulberry32 rng)
    {
        var moons = new Moon[count];
        double prev = 0;
        var gmm = GmEarth * planet.MassEarth;
        var radiusM = planet.RadiusEarth * EarthRadiusM;
        for (var m = 0; m < count; m++)
        {
            var qa = rng.Next(); var qb = rng.Next(); var tiltInh = rng.Next();
            var node = rng.Next(); var qp = rng.Next();
            // Distances are in planet radii. The first moon sits 0.8 beyond the ring's outer edge,
            // or at 3 when there is no ring, plus up to 2 more. Each later moon lies 1.35–1.85
            // times farther out than the previous one.
            var a = m == 0
                ? (planet.Ring?.Outer + 0.8 ?? 3) + 2 * qa
                : prev * (1.35 + 0.50 * qa);
            prev = a;
            // A moon's radius is capped at 0.45 of its planet's radius.
            var radiusEarth = Math.Min(0.12 + 0.40 * qb, 0.45 * planet.RadiusEarth);
            var aM = a * radiusM;
            // Kepler's third law in SI units, with a converted to metres through the planet's
            // radius.
            var periodS = 2 * Math.PI * Math.Sqrt(aM * aM * aM / gmm);
            // Moons of planets colder than IcyMoonsBelowTeq are Ice, and all others are Rocky.
            // Inclination follows the planet's tilt plus up to 4°, and the node lies within ±15°
            // of the equator node.
            moons[m] = new Moon(
                m, planet.Name + " " + Roman[m],
                planet.Teq < IcyMoonsBelowTeq ? PlanetType.Ice : PlanetType.Rocky,
                radiusEarth,
                new Orbit(a, 0, planet.TiltDeg + 4 * tiltInh * tiltInh, planet.EquatorNodeDeg + (node - 0.5) * 30,
                    0, 360 * qp, periodS));
        }
        return moons;
    }

    /// <summary>
    /// Six numerals, so count must not exceed six.
    /// </summary>
    private static readonly string[] Roman = { "I", "II", "III", "IV", "V", "VI" };
}
