// A stand-in for the game's backend: the universe clock. Universe time counts milliseconds of server
// time since the universe began, and holds still while it is paused.
using AlteTor.Contracts.Api;

namespace AlteTor.Stubs.GameServer;

public sealed partial class GameState
{
    /// <summary>When the universe began; its time is 0 there.</summary>
    public DateTimeOffset UniverseStart { get; set; } = time.GetUtcNow();

    /// <summary>The universe time it stands at while paused; null while it runs.</summary>
    public long? PausedAtUt { get; private set; }

    public UniversePauseReason? PauseReason { get; private set; }

    /// <summary>The maintenance window announced, if any.</summary>
    public MaintenanceWindowDto? Maintenance { get; set; }

    private TimeSpan _pausedFor;
    private DateTimeOffset _pausedSince;

    public long UniverseTime => PausedAtUt ?? (long)(Now - UniverseStart - _pausedFor).TotalMilliseconds;

    /// <summary>Stops the universe for a reason.</summary>
    public void Pause(UniversePauseReason reason)
    {
        lock (Gate)
        {
            PausedAtUt ??= UniverseTime;
            _pausedSince = Now;
            PauseReason = reason;
        }
    }

    /// <summary>Lets it run again from where it stood.</summary>
    public void Resume()
    {
        lock (Gate)
        {
            if (PausedAtUt is null) return;
            _pausedFor += Now - _pausedSince;
            (PausedAtUt, PauseReason) = (null, null);
        }
    }
}

public sealed partial class GameServerApp
{
    private static void MapUniverse(WebApplication app, GameState state) =>
        app.MapGet("/v1/universe/clock", () =>
        {
            lock (state.Gate)
                return Json(new UniverseClockDto
                {
                    Ut = state.UniverseTime, ServerTime = state.Now, Paused = state.PausedAtUt is not null,
                    Reason = state.PauseReason, Maintenance = state.Maintenance,
                });
        });
}
