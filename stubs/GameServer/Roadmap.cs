// A stand-in for the game's backend: the public roadmap's latest revision, seeded from data/roadmap.json.
using AlteTor.Contracts.Api;

namespace AlteTor.Stubs.GameServer;

public sealed partial class GameState
{
    /// <summary>The roadmap as published, at first as data/roadmap.json holds it; each edit raises the revision.</summary>
    public RoadmapDto Roadmap { get; set; } = Resource<RoadmapDto>("roadmap.json");
}

public sealed partial class GameServerApp
{
    private static void MapRoadmap(WebApplication app, GameState state) =>
        app.MapGet("/v1/roadmap", () =>
        {
            lock (state.Gate) return Json(state.Roadmap);
        });
}
