// A stand-in for the game's backend: the game's update feed — the newest release published for a
// target and arch that is newer than the version asking, or 204 when there is none.
using AlteTor.Contracts.Api;
using AlteTor.Core;

namespace AlteTor.Stubs.GameServer;

/// <summary>A release published to the feed for one target and arch.</summary>
public sealed record PublishedRelease(string Target, string Arch, GameUpdateDto Update);

public sealed partial class GameState
{
    /// <summary>The releases published to the feed; none at the start.</summary>
    public List<PublishedRelease> Releases { get; } = [];
}

public sealed partial class GameServerApp
{
    private static void MapUpdates(WebApplication app, GameState state) =>
        app.MapGet("/v1/client-releases/update", (string target, string arch, string currentVersion) =>
        {
            if (SemVer.Parse(currentVersion) is not { } current)
                return Refuse(400, "VALIDATION_FAILED", "currentVersion is not a version.");
            lock (state.Gate)
            {
                var newer = state.Releases
                    .Where(release => release.Target == target && release.Arch == arch)
                    .Select(release => (Release: release, Version: SemVer.Parse(release.Update.Version)))
                    .Where(pair => pair.Version is { } version && SemVer.Compare(version, current) > 0)
                    .OrderByDescending(pair => pair.Version!, Comparer<SemVer>.Create(SemVer.Compare))
                    .Select(pair => pair.Release.Update)
                    .FirstOrDefault();
                return newer is null ? Results.NoContent() : Json(newer);
            }
        });
}
