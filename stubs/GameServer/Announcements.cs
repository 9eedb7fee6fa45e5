// A stand-in for the game's backend: the site's public announcements — those published and showing now.
using AlteTor.Contracts.Api;

namespace AlteTor.Stubs.GameServer;

public sealed partial class GameState
{
    /// <summary>The published announcements; the public list shows those whose window holds now.</summary>
    public List<AnnouncementDto> Announcements { get; } = [];
}

public sealed partial class GameServerApp
{
    private static void MapAnnouncements(WebApplication app, GameState state) =>
        app.MapGet("/v1/announcements", () =>
        {
            lock (state.Gate)
                return Json(new AnnouncementListDto
                {
                    Announcements = [.. state.Announcements.Where(one => one.StartsAt <= state.Now && (one.EndsAt is null || one.EndsAt > state.Now))],
                });
        });
}
