// A stand-in for the game's backend: the published monthly transparency summaries; a month with none,
// or none at all yet, is a 404.
using AlteTor.Contracts.Api;

namespace AlteTor.Stubs.GameServer;

public sealed partial class GameState
{
    /// <summary>The published summaries, one per month ("2025-06").</summary>
    public List<PublishedSummaryDto> TransparencySummaries { get; } = [];
}

public sealed partial class GameServerApp
{
    private static void MapTransparency(WebApplication app, GameState state)
    {
        IResult Answer(PublishedSummaryDto? summary) =>
            summary is null ? Refuse(404, "NOT_FOUND", "No summary is published for this month.") : Json(summary);

        app.MapGet("/v1/transparency/latest", () =>
        {
            lock (state.Gate) return Answer(state.TransparencySummaries.MaxBy(summary => summary.Month, StringComparer.Ordinal));
        });

        app.MapGet("/v1/transparency/{month}", (string month) =>
        {
            lock (state.Gate) return Answer(state.TransparencySummaries.FirstOrDefault(summary => summary.Month == month));
        });
    }
}
