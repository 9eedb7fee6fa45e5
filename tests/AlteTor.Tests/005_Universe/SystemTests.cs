/*
 * Checks that planetary systems regenerate identically from a star's code, class and component,
 * and that star class constrains planet types and environments. It also checks that planet
 * surfaces grow the same way each time on a cached hex grid. Systems holds the systems of the
 * first 400 neighbourhood stars, built once and shared by every test. Each test takes the first
 * system or planet that fits its case, so it depends on that list holding one.
 */
using AlteTor.Universe;
using Xunit;

namespace AlteTor.Tests.Universe;

public sealed class SystemTests
{
    private static readonly IReadOnlyList<PlanetarySystem> Systems =
        [.. Neighbourhood.Stars.Take(400).Select(PlanetarySystem.Generate)];

    [Fact]
    public void A_system_code_gives_the_same_planets_and_belt_and_a_variant_spelling_is_refused()
    {
        var system = Systems.First(s => s.Belt is not null);
        var star = Neighbourhood.Stars.First(s => s.Code == system.Code);
        // Only these three values are passed in, and they must be enough to rebuild the same
        // system.
        var again = PlanetarySystem.Generate(star.Code, star.Class, star.Component);

        // Flattens each planet, with its moons' codes and orbits, into one string so the two
        // generations compare as plain text.
        static object Shape(PlanetarySystem s) => string.Join('|', s.Planets.Select(p =>
            $"{p.Code} {p.Slot} {p.Type} {p.Orbit} {p.Environment} {string.Join(',', p.Moons.Select(m => m.Code + m.Orbit))}"));
        Assert.Equal(Shape(system), Shape(again));
        Assert.Equal(system.Star, again.Star);
        Assert.Equal(system.Belt!.Bodies, again.Belt!.Bodies);
        Assert.Equal(star.Code + " A", system.Belt.Code);
        Assert.InRange(system.Belt.Bodies.Count, 3, 8);
        // Planets and the belt share the slot range 1 to 10, and no two of them take the same
        // slot.
        var slots = system.Planets.Select(p => p.Slot).Append(system.Belt.Slot).ToArray();
        Assert.Equal(slots.Length, slots.Distinct().Count());
        Assert.All(slots, slot => Assert.InRange(slot, 1, 10));

        var address = Codes.ParseSystemCode(star.Code)!.Value;
        // Rebuilds the same sector and number with a zero before the number; Generate throws on
        // that spelling even though it names the same address.
        var padded = Codes.SectorCode(address.Sector) + "-0" + Codes.SystemNumber(address.Number);
        Assert.Throws<ArgumentException>(() => PlanetarySystem.Generate(padded, star.Class, star.Component));
    }

    [Fact]
    public void Star_classes_steer_the_planets_and_warm_moons_are_airless()
    {
        // Pairs each planet with its star's class so the checks below can filter on both.
        var planets = Systems.SelectMany(s => s.Planets.Select(p => (s.Star.Class, Planet: p))).ToArray();
        // K stars never keep an Ocean world; G stars do, and only G and K stars have gardens.
        Assert.DoesNotContain(planets, p => p.Class == StarClass.K && p.Planet.Type == PlanetType.Ocean);
        Assert.Contains(planets, p => p.Class == StarClass.G && p.Planet.Type == PlanetType.Ocean);
        Assert.All(planets.Where(p => p.Planet.Environment == EnvironmentClass.Garden),
            p => Assert.True(p.Class is StarClass.G or StarClass.K));

        // A moon of a planet at 170–450 K is bare rock: Airless once it is big enough for hexes.
        var moons = planets.Where(p => p.Planet.Teq is >= 170 and <= 450)
            .SelectMany(p => p.Planet.Moons).Where(m => m.RadiusKm >= BodyEnvironment.HexMinRadiusKm).ToArray();
        Assert.NotEmpty(moons);
        Assert.All(moons, m => Assert.Equal((PlanetType.Rocky, EnvironmentClass.Airless), (m.Type, m.Environment)));
    }

    [Fact]
    public void A_planet_surface_is_grown_on_its_hex_grid_the_same_each_time()
    {
        var planets = Systems.SelectMany(s => s.Planets.Select(p => (System: s, Planet: p))).ToArray();
        var fertile = planets.First(p => p.Planet.Environment is EnvironmentClass.Garden or EnvironmentClass.Fertile);
        var input = SurfaceInputs.OfPlanet(fertile.System, fertile.Planet);
        var grids = new HexGridCache();
        var surface = Surface.Generate(input, grids);
        var again = Surface.Generate(input, grids);

        // The cache returns the same grid object for the second generation, and the grid's T
        // follows from the planet's radius alone.
        Assert.Same(surface.Grid, again.Grid);
        Assert.Equal(HexGrid.TFor(fertile.Planet.RadiusKm), surface.Grid.T);
        Assert.Equal(surface.Grid.Cells.Count, surface.Cells.Count);
        Assert.Equal(surface.Cells, again.Cells);
        // A fertile world has seas, and fertile plains only on land.
        Assert.Contains(surface.Cells, c => c.Terrain == Terrain.Ocean);
        Assert.Contains(surface.Cells, c => c.Fertility > 0);
        Assert.All(surface.Cells.Where(c => c.Fertility > 0), c => Assert.Equal(Terrain.Plain, c.Terrain));

        var airless = planets.First(p => p.Planet.Environment == EnvironmentClass.Airless);
        Assert.DoesNotContain(Surface.Generate(SurfaceInputs.OfPlanet(airless.System, airless.Planet), grids).Cells,
            c => c.Fertility > 0 || c.Terrain == Terrain.Ocean);
        // Upper-casing the code is enough for Generate to throw, so the code is matched
        // case-sensitively.
        Assert.Throws<ArgumentException>(() => Surface.Generate(input with { Code = input.Code.ToUpperInvariant() }, grids));
    }
}
