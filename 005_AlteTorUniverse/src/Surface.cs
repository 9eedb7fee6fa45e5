namespace AlteTor.Universe;

// The bodies' hex SURFACES (FORMATS/surface.md): a climate field on the body's
// hexes, from which the terrain and a stable set of building SLOTS follow.

/// <summary>What bodies have a materialised surface.</summary>
public static class SurfaceInputs
{
    /// <summary>
    /// The tidal-lock rule the scenario's ground rests on, in one place
    /// (surface.md §1.2): a body whose year is shorter than twenty days spins
    /// round as often as it goes round.
    /// </summary>
    public static bool IsTidallyLocked(double a, double starMass) => StarSystem.YearDays(a, starMass) < StarSystem.TidalLockDays;

    /// <summary>
    /// Body → its climate inputs — exactly the bodies that could ship a GRID
    /// (FORMATS/planetary-system.md).
    /// </summary>
    public static IReadOnlyList<SurfaceInput> Of(PlanetarySystem system)
    {
        ArgumentNullException.ThrowIfNull(system);

        var inputs = new List<SurfaceInput>();
        foreach (var planet in system.Planets)
        {
            // Each planet is listed before its own moons, and only bodies with hexes appear, so an
            // empty list means no body ships a grid.
            if (planet.HasHexes) inputs.Add(OfPlanet(system, planet));
            foreach (var moon in planet.Moons)
                if (moon.HasHexes) inputs.Add(OfMoon(system, planet, moon));
        }
        return inputs;
    }

    /// <summary>A planet's climate inputs (surface.md §1.1).</summary>
    public static SurfaceInput OfPlanet(PlanetarySystem system, SystemPlanet planet)
    {
        ArgumentNullException.ThrowIfNull(system);
        ArgumentNullException.ThrowIfNull(planet);

        return new SurfaceInput(
            planet.Code,
            planet.Environment,
            planet.Type,
            planet.RadiusKm,
            planet.Tsurf,
            planet.Pressure,
            IsTidallyLocked(planet.Orbit.A, system.Star.Mass),
            FluxAt(system, planet.Orbit.A));
    }

    /// <summary>
    /// A moon's climate inputs — its flux inherited from its parent, NOT defaulted
    /// (surface.md §1.1, §2). No pressure and no tidal lock: both are NAMED
    /// model limits.
    /// </summary>
    public static SurfaceInput OfMoon(PlanetarySystem system, SystemPlanet planet, SystemMoon moon)
    {
        ArgumentNullException.ThrowIfNull(system);
        ArgumentNullException.ThrowIfNull(planet);
        ArgumentNullException.ThrowIfNull(moon);

        // Pressure 0 drives the climate's atmosphere factor to its 1.5 ceiling, and a moon is
        // never treated as tidally locked.
        return new SurfaceInput(
            moon.Code,
            moon.Environment,
            moon.Type,
            moon.RadiusKm,
            moon.Tsurf,
            0,
            false,
            FluxAt(system, planet.Orbit.A));
    }

    /// <summary>
    /// Inverse-square flux from the star's luminosity: doubling a quarters the flux. A moon passes
    /// its planet's a here.
    /// </summary>
    private static double FluxAt(PlanetarySystem system, double a) => system.Star.Luminosity / (a * a);
}

/// <summary>
/// A body's materialised surface — its hexes, with the climate and the terrain
/// on them, and the building slots the terrain offers (surface.md §3).
/// </summary>
public sealed class Surface
{
    /// <summary>Format version of the blob.</summary>
    public const int Version = 1;

    /// <summary>Seed prefix of the surface's generation (surface.md §3.1) — a constant of the format.</summary>
    public const string SeedPrefix = "ar-surface:";

    // §3.2: the lava share of a volcanic surface.
    private const int LavaPercent = 30;

    // §3.3.
    private const double FertileIceBelow = 258; // the ice/plain boundary
    private const double ColdTrapBelow = 150; // the polar cold trap

    // A mountain hex reads colder than the climate field by a fixed chill.
    private const double MountainChill = 20;

    // §3.3: the cap on a cell's solar flux.
    private const double SolarCap = 3;

    // §3.2: fertility is 0–3.
    private const int FertilityCap = 3;

    private Surface(string code, EnvironmentClass environment, HexGrid grid, double oceanDraw, IReadOnlyList<SurfaceCell> cells)
    {
        Code = code;
        Environment = environment;
        Grid = grid;
        OceanDraw = oceanDraw;
        Cells = cells;
    }

    /// <summary>The body this surface is of — its code.</summary>
    public string Code { get; }

    /// <summary>The environment class it was grown under.</summary>
    public EnvironmentClass Environment { get; }

    /// <summary>The body's hex grid, <c>T</c> hexes per equatorial circumference.</summary>
    public HexGrid Grid { get; }

    /// <summary>The ocean draw the generation used (surface.md §3.2) — [0, 1].</summary>
    public double OceanDraw { get; }

    /// <summary>The cells, ascending Number order — indexes are zero-based, <c>Number − 1</c>.</summary>
    public IReadOnlyList<SurfaceCell> Cells { get; }

    /// <summary>
    /// The surface of <paramref name="input"/> — the climate field then the
    /// terrain, with the grid served by <paramref name="grids"/>.
    /// </summary>
    public static Surface Generate(in SurfaceInput input, HexGridCache grids)
    {
        ArgumentNullException.ThrowIfNull(grids);
        if (!BodyEnvironment.HasHexGrid(input.Environment))
            throw new ArgumentException($"a {input.Environment} body has no hex grid", nameof(input));
        ArgumentNullException.ThrowIfNull(input.Code, nameof(input));

        // §4 step 1: the code must BE the canonical code — no reformatted
        // variant seeds a different field (surface.md §8.1).
        if (Codes.ParseBodyCode(input.Code) is not { } body
            || Codes.BodyCode(body) != input.Code || !body.IsPlanetOrMoon)
            throw new ArgumentException($"\"{input.Code}\" is not the canonical code of a planet or a moon", nameof(input));

        var grid = grids.Get(HexGrid.TFor(input.RadiusKm));
        // Seed and ocean draw depend only on the code, which is why the canonical check above
        // matters: the same body always yields the same surface.
        var seed = Fnv1a.Hash32(SeedPrefix + input.Code);
        var oceanDraw = new Mulberry32(seed).Next();
        var n = grid.Cells.Count;

        // Step 2: per cell, in ascending Number order — the elevation field.
        var elevation = new double[n];
        for (var i = 0; i < n; i++) elevation[i] = ElevationAt(seed, grid.Cells[i].Centre);

        // Step 3: per cell — temperature, light, solar.
        var climate = new (double Temp, Light? Light, double Solar)[n];
        for (var i = 0; i < n; i++) climate[i] = Climate(input, grid.Cells[i].Centre);

        // Step 4: the terrain by elevation rank — ascending, ties by Number.
        var ranks = Enumerable.Range(0, n).ToArray();
        // Array.Sort is not stable, so equal elevations fall back to cell index to keep the
        // ranking identical from run to run.
        Array.Sort(ranks, (i, j) =>
        {
            var d = elevation[i] - elevation[j];
            return d > 0 ? 1 : d < 0 ? -1 : i.CompareTo(j);
        });
        var order = new int[n]; // cell (0-based) → rank
        // Invert the permutation: ranks[r] is the cell at rank r, and order[cell] is that cell's
        // rank.
        for (var r = 0; r < n; r++) order[ranks[r]] = r;

        var environment = input.Environment;
        var fertile = IsFertileWorld(environment);
        var rule = TerrainRuleOf(input, n, oceanDraw);
        var terrains = new Terrain[n];
        for (var i = 0; i < n; i++)
        {
            var r = order[i];
            // The lowest ranks take the low band, the top rule.Mountains ranks become mountain,
            // and the rest go to the middle rule. Low is tested first, so it wins if the bands
            // ever overlap. With n = 100 and draw 0.5, ranks 0–56 are ocean, 95–99 are mountain
            // and 57–94 are middle.
            terrains[i] = rule.Low is var low && low.HasValue && r < low.Value.Count
                ? low.Value.T
                : r < n - rule.Mountains ? rule.Middle(climate[i].Temp, grid.Cells[i].Centre.Z) : Terrain.Mountain;
        }

        // Step 5: fertility — visible only on a fertile world — and the slots.
        var cells = new SurfaceCell[n];
        for (var i = 0; i < n; i++)
        {
            var hex = grid.Cells[i];
            var terrain = terrains[i];
            var (temperature, light, solar) = climate[i];
            // Neighbour entries are 1-based Numbers. Ocean cells are never coastal.
            var coastal = terrain != Terrain.Ocean && hex.Neighbours.Any(neighbour => terrains[neighbour - 1] == Terrain.Ocean);
            // A coastal Garden plain at 290 scores 2 + 1 + 1 = 4, which is capped to 3.
            var fertility = !fertile || terrain != Terrain.Plain
                ? 0
                : Math.Min(FertilityCap, WarmthFertility(temperature) + (coastal ? 1 : 0) + (environment == EnvironmentClass.Garden ? 1 : 0));
            var (slots, costMultiplier) = Construction(terrain, environment);
            cells[i] = new SurfaceCell(
                hex.Number, terrain, elevation[i],
                terrain == Terrain.Mountain ? temperature - MountainChill : temperature,
                light, solar, coastal, fertility, slots, costMultiplier);
        }
        return new Surface(input.Code, environment, grid, oceanDraw, Array.AsReadOnly(cells));
    }

    /// <summary>The three-octave field, from its bottom octave up (surface.md §3.1).</summary>
    public static double ElevationAt(uint seed, Double3 p)
    {
        var value = 0.0;
        for (var octave = 0; octave < Octaves.Length; octave++)
        {
            var (freq, amp) = Octaves[octave];
            var x = freq * p.X;
            var y = freq * p.Y;
            var z = freq * p.Z;
            var x0 = Math.Floor(x);
            var y0 = Math.Floor(y);
            var z0 = Math.Floor(z);
            var u = Smooth(x - x0);
            var v = Smooth(y - y0);
            var w = Smooth(z - z0);
            // Floors go through int so negative lattice coordinates wrap in uint arithmetic; x0 =
            // −1 plus 1 still lands on node 0.
            double V(uint di, uint dj, uint dk) => NodeValue(seed, (uint)octave, (uint)(int)x0 + di, (uint)(int)y0 + dj, (uint)(int)z0 + dk);
            value += amp * Lerp(
                Lerp(Lerp(V(0, 0, 0), V(1, 0, 0), u), Lerp(V(0, 1, 0), V(1, 1, 0), u), v),
                Lerp(Lerp(V(0, 0, 1), V(1, 0, 1), u), Lerp(V(0, 1, 1), V(1, 1, 1), u), v),
                w);
        }
        return value;
    }

    private static bool IsFertileWorld(EnvironmentClass environment) => environment is EnvironmentClass.Garden or EnvironmentClass.Fertile;

    /// <summary>MurmurHash3's 32-bit finaliser (specification.md §1.2).</summary>
    private static uint Fmix32(uint h)
    {
        h = (h ^ (h >> 16)) * 0x85ebca6bU;
        h = (h ^ (h >> 13)) * 0xc2b2ae35U;
        return h ^ (h >> 16);
    }

    // The hash of a lattice node — exactly 32 bits of seed, then the octave and the
    // node's three integers through it one at a time, XORed in before each mixing round.
    private static double NodeValue(uint seed, uint octave, uint i, uint j, uint k) =>
        Fmix32(Fmix32(Fmix32(Fmix32(seed ^ octave) ^ i) ^ j) ^ k) / 4_294_967_296d;

    /// <summary>
    /// Smoothstep has zero slope at 0 and 1, so the field shows no creases on lattice faces.
    /// </summary>
    private static double Smooth(double t) => t * t * (3 - 2 * t);

    private static double Lerp(double a, double b, double t) => a + (b - a) * t;

    // The share of n by a whole PERCENT — integer division, toward zero (surface.md §3.2).
    private static int Share(int percent, int n) => percent * n / 100;

    // §3: the climate of one cell — its temperature, its light and its solar flux.
    private static (double Temp, Light? Light, double Solar) Climate(in SurfaceInput input, Double3 centre)
    {
        // Pressure 1 gives a factor of 1. Thinner air raises it, and it is capped at 1.5 for any
        // pressure at or below one third.
        var atm = Math.Min(1.5, 1 / (0.5 + 0.5 * input.Pressure));
        if (!input.Locked)
            return (input.Tsurf + 12 * atm - 50 * atm * centre.Z * centre.Z, null, Math.Min(SolarCap, input.Flux * (0.35 + 0.65 * Math.Sqrt(Math.Max(0, 1 - centre.Z * centre.Z)))));

        // §1.2: the substellar point is where the body's +x axis meets its surface.
        var light = centre.X > 0.2 ? Light.Day : centre.X >= -0.2 ? Light.Terminator : Light.Night;
        // At atm 1 the substellar point reads Tsurf + 40, the terminator Tsurf − 30 and the
        // antistellar point Tsurf − 100.
        var temperature = input.Tsurf + 40 * atm * centre.X - 30 * atm * (1 - centre.X);
        // A Day cell at X = 1 gets 1.4 × flux, and the night side gets none.
        var solar = light == Light.Day ? Math.Min(SolarCap, 1.4 * input.Flux * centre.X)
            : light == Light.Terminator ? Math.Min(SolarCap, 0.3 * input.Flux)
            : 0;
        return (temperature, light, solar);
    }

    // §3.3: warmth's part of fertility — 2 in [278, 300], 1 in the belt around it
    // out to [265, 315], 0 beyond.
    private static int WarmthFertility(double t) => t is >= 278 and <= 300 ? 2 : t is >= 265 and < 278 or > 300 and <= 315 ? 1 : 0;

    // §3.3: the building slots and the cost of a build.
    private static (int Count, double? CostMultiplier) Construction(Terrain terrain, EnvironmentClass environment) => environment is EnvironmentClass.Hostile || terrain is Terrain.Ocean or Terrain.Lava
        ? (0, null)
        : terrain switch
        {
            Terrain.Plain => (40, 1.0),
            Terrain.Ice => (32, environment == EnvironmentClass.Icy ? 1.0 : 1.25),
            _ => (16, 1.5),
        };

    // §3.2: the terrain rule of a surface, derived ONCE.
    private static TerrainRule TerrainRuleOf(in SurfaceInput input, int n, double oceanDraw)
    {
        var environment = input.Environment;
        if (IsFertileWorld(environment))
        {
            // Ocean covers 35% to 80% of the hexes, rounded down, as the draw runs from 0 to 1.
            var oceanCount = (int)Math.Floor((0.35 + 0.45 * oceanDraw) * n);
            // Mountains take 12% of the land left after the ocean, not 12% of all hexes.
            return new((Terrain.Ocean, oceanCount), Share(12, n - oceanCount), (temperature, _) => temperature < FertileIceBelow ? Terrain.Ice : Terrain.Plain);
        }

        if (environment == EnvironmentClass.Icy)
            return new(null, Share(15, n), (_, _) => Terrain.Ice);

        if (environment == EnvironmentClass.Hostile && input.Type == PlanetType.Volcanic)
            return new((Terrain.Lava, Share(LavaPercent, n)), Share(20, n), (_, _) => Terrain.Plain);

        // The default arm: ice only in a cold polar trap, plain elsewhere.
        return new(null, Share(20, n), (temperature, z) => z * z > ColdTrapS2 && temperature < ColdTrapBelow ? Terrain.Ice : Terrain.Plain);
    }

    // §3.3: the squared sine of the cold trap's latitude.
    private static readonly double ColdTrapS2 = (2 + Math.Sqrt(3)) / 4;

    // §3.1: the three-octave field, from its bottom octave up.
    private static readonly (double Freq, double Amp)[] Octaves =
    {
        (2.0, 1.0),
        (4.0, 0.5),
        (8.0, 0.25),
    };

    private sealed record TerrainRule((Terrain T, int Count)? Low, int Mountains, Func<double, double, Terrain> Middle);
}
