using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace AlteTor.Universe
{
    /// <summary>One moon of a planet — major, inner, captured, mid-sized or irregular.</summary>
    /// <param name="Look">Drawn appearance parameter in [0, 1).</param>
    internal readonly record struct ExtendedMoon(
        int Number,
        string Code,
        MoonKind Kind,
        double RadiusKm,
        double MassEarth,
        Orbit Orbit,
        double Look);

    /// <summary>Every moon of one planet — the major ones plus the minor bodies.</summary>
    internal sealed record MoonSet(
        IReadOnlyList<ExtendedMoon> Moons,
        double HillRadii)
    {
    }

    /// <summary>
    /// Procedural minor moons for every planet. The whole set derives from one digest of the
    /// planet name, so the layout is the same every time. The major moons come from the planet
    /// itself and are not re-derived here. Derived fields only — no state is stored.
    /// </summary>
    internal static class MinorBodies
    {
        public const string MinorSeedPrefix = "ar-minor:";
        public const string BeltSeedPrefix = "ar-belt:";
        private const double SunEarthMasses = 332946.0487;
        private const double JupiterHill3 = 3.43e8;           // relative Hill radius cubed, Jupiter
        private const double StableHill3 = 0.027;             // stable zone: 0.3 Hill radii, cubed
        private const double MajorLook = 0.5;                 // look given to every major moon

        private readonly record struct Draft(MoonKind Kind, double RadiusKm, Orbit Orbit, double Look);

        // ─── Moon system ────────────────────────────────────────────────────────────────────────
        public static MoonSet MoonsOf(StarSystem system, Planet planet, string systemCode)
        {
            var set = new Mulberry32(Fnv1a.Hash32(MinorSeedPrefix + planet.Name));
            // The fourth draw is discarded but still advances the generator; removing it would
            // shift every later moon of this planet.
            double nInner = set.Next(), nCaptured = set.Next(), nIrregular = set.Next(), _ = set.Next();

            var world = planet.Orbit;
            double rpM = planet.RadiusEarth * StarSystem.EarthRadiusM;
            // Periapsis distance in planet radii: A in AU converted to metres, times (1 - E),
            // divided by the planet radius in metres.
            double my = world.A * Units.MetersPerAstronomicalUnit * (1 - world.E) / rpM;
            // This is the Hill radius cubed, in planet radii. The code compares cubes against it,
            // so no cube root is taken per test.
            double ry = my * my * my * (planet.MassEarth / (3 * system.Star.Mass * SunEarthMasses));
            double cbrtRy = Math.Cbrt(ry);
            // Fourth root of the Hill-size ratio to Jupiter, capped at 1. For example, ry = 3.43e8
            // / 16 gives a jScale of 0.5, which halves the irregular count.
            double jScale = Math.Min(1, Math.Sqrt(Math.Sqrt(ry / JupiterHill3)));
            double yrDays = StarSystem.YearDays(world.A, system.Star.Mass);

            int nProgrades = 0, nCaptures = 0, nIrregulars = 0, nClouds = 0;
            if (planet.Type == PlanetType.Gas) {
                nProgrades = 2 + (int)Math.Floor(nInner * 7);
                nCaptures = (int)Math.Floor(nCaptured * 4);
                nIrregulars = (int)Math.Floor((20 + 80 * nIrregular) * jScale);
            } else if (planet.Type == PlanetType.Ice) {
                nProgrades = (int)Math.Floor(nInner * 2);
                nCaptures = (int)Math.Floor(nCaptured * 2);
                nIrregulars = (int)Math.Floor(6 * nIrregular * jScale);
            } else if (yrDays >= 40) {
                // Rocky worlds with a year of at least 40 days may hold up to two captured moons.
                nClouds = nIrregular < 0.15 ? 2 : nIrregular < 0.35 ? 1 : 0;
            }

            // Earth's GM scaled by planet mass, in m³/s², so Period returns seconds.
            double gm = StarSystem.GmEarth * planet.MassEarth;
            double tilt = planet.TiltDeg, node = planet.EquatorNodeDeg;
            IReadOnlyList<Moon> mMajors = planet.Moons;
            // In planet radii: the first major's orbit if there is one, else 0.8 beyond the ring,
            // else 3.0.
            double innerStart = mMajors.Count > 0 ? mMajors[0].Orbit.A : planet.Ring is null ? 3.0 : planet.Ring.Outer + 0.8;

            double Period(double aRp) { double a = aRp * rpM; return Math.PI * 2 * Math.Sqrt(a * a * a / gm); }
            ExtendedMoon Build(Draft draft, int i) {
                double rKm = draft.RadiusKm;
                double density = planet.Teq < StarSystem.IcyMoonsBelowTeq ? 0.35 : 0.6;
                return new ExtendedMoon(i + 1, $"{systemCode} {planet.Letter}{(i + 1).ToString(CultureInfo.InvariantCulture)}",
                    draft.Kind, rKm, density * (rKm / StarSystem.EarthRadiusKm) * (rKm / StarSystem.EarthRadiusKm) * (rKm / StarSystem.EarthRadiusKm),
                    draft.Orbit, draft.Look);
            }

            var drafts = new List<Draft>();

            // ─── 1. Inner and captured moons, inside the innermost major, then the majors. ───────
            Span<double> u = stackalloc double[8];

            for (int i = 0; i < nProgrades; i++) {
                EightDraws(set, u);
                double aR = innerStart - 0.35;            // outermost inner moon sits just inside the innermost major
                // Slot i of nProgrades between 1.35 and aR, jittered within 20–80% of the slot.
                // For example, aR 4.65, three moons, i 0, u[0] 0.5 gives 1.35 + 3.3 × 0.5 / 3 =
                // 1.9.
                double aRm = 1.35 + (aR - 1.35) * ((i + 0.2 + 0.6 * u[0]) / nProgrades);
                drafts.Add(new Draft(MoonKind.Inner, 3 + 87 * u[1] * u[1] * u[1],
                    new Orbit(aRm, 0.002 * u[2], tilt + 0.5 * u[3] * u[3], node + (u[4] - 0.5) * 4, 360 * u[5], 360 * u[6], Period(aRm)), u[7]));
            }
            for (int i = 0; i < nClouds; i++) {
                EightDraws(set, u);
                double aR = mMajors.Count > 0 ? innerStart - 0.4 : 7;
                double aRm = 1.6 + (aR - 1.6) * ((i + 0.2 + 0.6 * u[0]) / nClouds);
                drafts.Add(new Draft(MoonKind.Captured, 2 + 12 * u[1] * u[1],
                    new Orbit(aRm, 0.02 * u[2], tilt + 2 * u[3] * u[3], node + (u[4] - 0.5) * 10, 360 * u[5], 360 * u[6], Period(aRm)), u[7]));
            }
            foreach (var m in mMajors) {
                drafts.Add(new Draft(MoonKind.Major, m.RadiusEarth * StarSystem.EarthRadiusKm, m.Orbit, MajorLook));
            }

            // ─── 2. Mid-sized moons, stepping outward from the outermost major. ──────────────────
            double bottomBase = mMajors.Count > 0 ? mMajors[^1].Orbit.A : innerStart;

            for (int i = 0; i < nCaptures; i++) {
                EightDraws(set, u);
                double aRm = bottomBase * (1.3 + 0.45 * u[0]);
                // Orbits beyond 0.3 Hill radii are skipped. Their eight draws are still spent, and
                // bottomBase does not advance.
                if (aRm * aRm * aRm > StableHill3 * ry) continue;
                bottomBase = aRm;   // the next step starts from here
                drafts.Add(new Draft(MoonKind.Mid, 100 + 650 * u[1] * u[1],
                    new Orbit(aRm, 0.02 * u[2], tilt + 2 * u[3] * u[3], node + (u[4] - 0.5) * 20, 360 * u[5], 360 * u[6], Period(aRm)), u[7]));
            }

            // Irregulars: start at 1.6 × the outermost orbit so far, only where that still fits the stable zone.
            double irrBase = drafts.Count > 0 ? drafts[^1].Orbit.A : 2.0;
            double irrStart = 1.6 * irrBase;
            // Checked once. When false, no irregulars are placed at all.
            bool irrFits = irrStart * irrStart * irrStart < StableHill3 * ry;
            var irregulars = new List<(double W, Draft Draft)>();
            int k = 0;
            while (k < nIrregulars) {
                EightDraws(set, u);
                if (!irrFits) { k++; continue; }   // no room for irregulars — keep the draws in step
                double inner = Math.Max(0.05 * cbrtRy, irrStart);
                // Lies in [inner, 0.45 Hill radii). irrFits keeps inner below 0.3 Hill radii, so
                // the span stays positive.
                double aRm = inner + (0.45 * cbrtRy - inner) * u[0];
                bool pro = u[3] < 0.6;
                // The eccentricity cap keeps periapsis at or above 1.2 × irrBase. Because aRm ≥
                // 1.6 × irrBase, the cap is never below 0.25.
                irregulars.Add((u[0], new Draft(MoonKind.Irregular, 1 + 59 * u[1] * u[1] * u[1] * u[1],
                    new Orbit(aRm, Math.Min(0.05 + 0.45 * u[2], 1 - 1.2 * irrBase / aRm),
                        pro ? 140 + 35 * (u[3] / 0.6) : 10 + 45 * ((u[3] - 0.6) / 0.4),
                        360 * u[4], 360 * u[5], 360 * u[6], Period(aRm)), u[7])));
                k++;
            }
            // Every irregular shares the same inner bound, so sorting by u[0] orders them outward
            // by semi-major axis.
            drafts.AddRange(irregulars.OrderBy(irregular => irregular.W).Select(irregular => irregular.Draft));

            // Numbers follow list order: inner, captured, majors, mid-sized, then irregulars. Mass
            // is density × (r/6371)³, so 637.1 km at 0.6 gives 0.0006 Earth masses.
            var moons = drafts.Select(Build).ToArray();
            return new MoonSet(moons, cbrtRy);
        }

        /// <summary>The largest bodies of the system's belt — three to eight, uniform in
        /// semi-major axis, derived not stored.</summary>
        public static IReadOnlyList<SystemBeltBody> BeltBodiesOf(StarSystem system, string systemCode)
        {
            var belt = system.Belt;
            // With no belt, no draws are made.
            if (belt is null) return Array.Empty<SystemBeltBody>();
            var rng = new Mulberry32(Fnv1a.Hash32(BeltSeedPrefix + system.Star.Name));
            // Between three and eight bodies.
            int nBodies = 3 + (int)Math.Floor(rng.Next() * 6);
            var bodies = new List<(double R, double Dia, Orbit Orbit, double Look)>(nBodies);
            Span<double> u = stackalloc double[8];
            for (int k = 0; k < nBodies; k++) {
                EightDraws(rng, u);
                double a = belt.Inner + (belt.Outer - belt.Inner) * u[0];
                double period = StarSystem.YearDays(a, system.Star.Mass);
                bodies.Add((u[1], 20 + 480 * u[1] * u[1] * u[1] * u[1],
                    new Orbit(a, 0.02 + 0.12 * u[2], 12 * u[3] * u[3], 360 * u[4], 360 * u[5], 360 * u[6], period * StarSystem.SecondsPerDay), u[7]));
            }
            // The diameter rises with u[1], so the largest body comes first and is named A1.
            return bodies.OrderByDescending(b => b.R).Select((b, i) => new SystemBeltBody(
                i + 1, systemCode + " A" + (i + 1).ToString(CultureInfo.InvariantCulture),
                b.Dia, b.Orbit, b.Look)).ToArray();
        }

        private static void EightDraws(Mulberry32 rng, Span<double> u)
        {
            // Always eight draws per body, so each body advances the stream by exactly eight.
            for (int p = 0; p < 8; p++) u[p] = rng.Next();
        }
    }
}
