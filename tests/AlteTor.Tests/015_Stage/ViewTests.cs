using AlteTor.Stage;
using AlteTor.Stage.Art;
using AlteTor.Stage.Placeholder;
using AlteTor.Universe;
using Xunit;

namespace AlteTor.Tests.Stage;

public sealed class ViewTests
{
    [Fact]
    public void The_home_system_view_follows_a_body_and_records_its_orbit()
    {
        var system = PlaceholderSystem.Create(CoreHighlight.HomeStar(new SectorCache(DensityTable.LoadV1(), 96)));
        var view = system.View();
        var truth = new Double3[system.Bodies.Count];
        system.PositionsAt(0, truth);
        var home = system.HomeBody;
        var radius = system.Bodies[home].RadiusM;
        var rig = new OrbitRig(1, 0.3, 4 * radius, radius) { ReducedMotion = true };

        var pose = view.Follow(rig, 1 / 60.0, home, truth);
        Assert.Equal(4 * radius, pose.Eye.OffsetFrom(view.LocationOf(home)).Length, 4 * radius * 1e-6);
        Assert.Equal(3 * radius, view.NearestSurface, radius * 1e-6);
        Assert.Equal(1, view.Visibility(-1, 1000));
        Assert.Equal(Math.PI / 2, SystemView.AngularRadius(new Double3(0, 0, 1), 2));

        var recorded = new OrbitView(1, 0.3, 4 * radius, Double3.Zero);
        Assert.True(rig.View.IsNear(recorded, 1e-9));
        Assert.False(rig.View.IsNear(recorded with { Distance = 5 * radius }, 0.1));
        Assert.True(rig.View.IsNear(recorded with { Pan = new Double3(0.05 * 4 * radius, 0, 0) }, 0.1));
    }

    [Fact]
    public void A_click_picks_by_priority_then_distance_then_depth()
    {
        PickCandidate star = new("star", 100, 100, 20, 1, 5), planet = new("planet", 110, 100, 3, 0, 10),
            near = new("near", 112, 100, 3, 0, 4);
        PickCandidate[] candidates = [star, planet, near];

        Assert.Equal(near, StagePicking.Pick(candidates, 111, 100));
        Assert.Equal([near, planet, star], StagePicking.Under(candidates, 111, 100));
        Assert.Equal(planet, StagePicking.Pick(candidates, 104, 100));
        Assert.Equal(star, StagePicking.Pick(candidates, 75, 100));
        Assert.Equal(star, StagePicking.Pick(candidates, 70, 100));
        Assert.Null(StagePicking.Pick(candidates, 69, 100));
        Assert.Empty(StagePicking.Under(candidates, 300, 300));
    }

    [Fact]
    public void The_art_files_parse_and_bad_entries_are_refused()
    {
        var catalog = ArtCatalog.Parse("""
            { "assets": {
                "hull": { "kind": "hull", "file": "hull.glb", "provisional": false, "radius": 12.5, "triangles": [4000, 1200, 300] },
                "engine": { "kind": "module", "file": "engine.glb", "provisional": true, "radius": 2, "triangles": [800, 200, 40] } } }
            """);
        Assert.Equal(["engine", "hull"], catalog.Assets.Select(asset => asset.Name));
        Assert.Equal([4000, 1200, 300], catalog.Find("hull")!.Triangles);
        Assert.Equal("hull_lod2", ArtCatalog.LevelNode("hull", 2));
        Assert.Throws<FormatException>(() => ArtCatalog.Parse("""{ "assets": { "a": { "kind": "hull", "file": "a", "provisional": false, "radius": 1, "triangles": [3, 0, 1] } } }"""));
        Assert.Throws<FormatException>(() => ArtCatalog.Parse("""{ "assets": { "a": { "kind": "Hull", "file": "a", "provisional": false, "radius": 1, "triangles": [3, 2, 1] } } }"""));
        Assert.Throws<FormatException>(() => ArtCatalog.Parse("not json"));

        var palette = ArtPalette.Parse("""
            { "materials": {
                "steel": { "color": "#808080", "metallic": 0.9, "roughness": 0.4, "paint": 1 },
                "lamp": { "color": "#ffffff", "metallic": 0, "roughness": 1, "emissive": true, "glow": "#ffcc00" } } }
            """);
        Assert.Equal(["lamp", "steel"], palette.Materials.Keys);
        Assert.Equal((Rgb?)Rgb.Hex(0xFFCC00), palette.Materials["lamp"].Glow);
        Assert.Equal((1, false), (palette.Materials["steel"].Paint!.Value, palette.Materials["steel"].Emissive));
        Assert.Throws<FormatException>(() => ArtPalette.Parse("""{ "materials": { "x": { "color": "#808080", "metallic": 0, "roughness": 0, "paint": 3 } } }"""));
        Assert.Throws<FormatException>(() => ArtPalette.Parse("""{ "materials": { "x": { "color": "808080", "metallic": 0, "roughness": 0 } } }"""));

        var sources = new Dictionary<string, string> { ["hull"] = "ab12", ["engine"] = "cd34" };
        var stamp = ImpostorStamp.Write(sources);
        Assert.Equal(sources, ImpostorStamp.Parse(stamp));
        Assert.Equal(stamp, ImpostorStamp.Write(sources.Reverse().ToDictionary()));
        Assert.Throws<FormatException>(() => ImpostorStamp.Parse("""{ "sources": { "hull": 1 } }"""));
        for (var column = 0; column < ImpostorSheet.Grid; column++)
            for (var row = 0; row < ImpostorSheet.Grid; row++)
                Assert.Equal((column, row), ImpostorSheet.FrameOf(ImpostorSheet.FrameDirection(column, row)));
    }
}
