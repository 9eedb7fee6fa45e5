// A stand-in for the game's backend: maintenance windows and the universe's pause switch. A window is
// announced to players while scheduled or started (GameState.Maintenance), starting it pauses the universe
// and ending it lets it run again; staff may also pause and resume the universe by hand.
using AlteTor.Contracts.Admin;
using Api = AlteTor.Contracts.Api;

namespace AlteTor.Stubs.GameServer;

/// <summary>A window as the desk keeps it.</summary>
public sealed class MaintenanceRecord
{
    public Guid Id { get; } = Guid.NewGuid();
    public MaintenanceWindowDtoStatus Status { get; set; }
    public required LocalizedTextDto Message { get; init; }
    public DateTimeOffset StartsAt { get; init; }
    public DateTimeOffset ExpectedEndAt { get; init; }
    public DateTimeOffset? StartedAt { get; set; }
    public DateTimeOffset? EndedAt { get; set; }
    public DateTimeOffset? CancelledAt { get; set; }
}

public sealed partial class AdminDesk
{
    public List<MaintenanceRecord> MaintenanceWindows { get; } = [];

    /// <summary>Every pause, the last one still open while the universe stands.</summary>
    internal List<(UniversePauseDtoReason Reason, DateTimeOffset Since, DateTimeOffset? ResumedAt)> Pauses { get; } = [];
}

public sealed partial class GameServerApp
{
    private static void MapAdminMaintenance(RouteGroupBuilder admin, GameState state)
    {
        admin.MapGet("/maintenance", (HttpContext http) =>
        {
            lock (state.Gate)
            {
                var (_, _, refusal) = state.StaffCaller(http);
                if (refusal is not null) return refusal;
                var pauses = state.Admin.Pauses;
                var open = pauses.Count > 0 && pauses[^1].ResumedAt is null ? pauses[^1] : default((UniversePauseDtoReason, DateTimeOffset, DateTimeOffset?)?);
                return Json(new MaintenanceOverviewDto
                {
                    Clock = new AdminUniverseClockDto
                    {
                        Ut = state.UniverseTime, ServerTime = state.Now, Paused = state.PausedAtUt is not null, Reason = open?.Item1, PausedSince = open?.Item2,
                        ConsecutivePauses = pauses.Count(pause => pause.Since >= state.Now.AddDays(-1)), ResumedAt = pauses.LastOrDefault(pause => pause.ResumedAt is not null).ResumedAt,
                    },
                    Windows = [.. state.Admin.MaintenanceWindows.AsEnumerable().Reverse().Select(window => new MaintenanceWindowDto
                    {
                        Id = window.Id, Status = window.Status, Message = window.Message, StartsAt = window.StartsAt, ExpectedEndAt = window.ExpectedEndAt,
                        StartedAt = window.StartedAt, EndedAt = window.EndedAt, CancelledAt = window.CancelledAt,
                    })],
                    Pauses = [.. pauses.Where(pause => pause.ResumedAt is not null).Reverse()
                        .Select(pause => new UniversePauseDto { Reason = pause.Reason, PausedSince = pause.Since, ResumedAt = pause.ResumedAt!.Value })],
                });
            }
        });

        admin.MapPost("/maintenance/windows", (ScheduleMaintenanceRequestDto body, HttpContext http) =>
        {
            lock (state.Gate)
            {
                var (staff, session, refusal) = state.StaffCaller(http);
                if ((refusal ?? state.HeavyRefusal(staff!, session!, body.Reason, body.CaseRef, body.TwoFactorCode, irreversible: true)) is { } refused)
                    return refused;
                if (body.Message.En.Trim().Length == 0 || body.Message.PtBR.Trim().Length == 0 || body.StartsAt <= state.Now || body.ExpectedMinutes is < 1 or > 1440)
                    return Refuse(400, "VALIDATION_FAILED", "A message in both languages, a start ahead, and 1 to 1440 minutes.");
                if (state.Admin.MaintenanceWindows.Any(window => window.Status is MaintenanceWindowDtoStatus.Scheduled or MaintenanceWindowDtoStatus.Started))
                    return Refuse(409, "MAINTENANCE_ALREADY_SCHEDULED", "A window is scheduled already.");
                var window = new MaintenanceRecord
                {
                    Message = body.Message, StartsAt = body.StartsAt, ExpectedEndAt = body.StartsAt.AddMinutes(body.ExpectedMinutes),
                };
                state.Admin.MaintenanceWindows.Add(window);
                Announce(state, window);
                state.Record(staff!, session, "maintenance.schedule", "maintenance", window.Id, body.Reason, body.CaseRef);
                return Results.NoContent();
            }
        });

        admin.MapPost("/maintenance/windows/{id:guid}/start", (Guid id, StaffActionRequestDto body, HttpContext http) =>
            Window(state, http, id, body, "start", MaintenanceWindowDtoStatus.Scheduled, irreversible: true, window =>
            {
                window.Status = MaintenanceWindowDtoStatus.Started;
                window.StartedAt = state.Now;
                Announce(state, window);
                if (state.PausedAtUt is null) Pause(state, UniversePauseDtoReason.Maintenance);
            }));

        admin.MapPost("/maintenance/windows/{id:guid}/end", (Guid id, StaffActionRequestDto body, HttpContext http) =>
            Window(state, http, id, body, "end", MaintenanceWindowDtoStatus.Started, irreversible: false, window =>
            {
                window.Status = MaintenanceWindowDtoStatus.Ended;
                window.EndedAt = state.Now;
                state.Maintenance = null;
                Resume(state);
            }));

        admin.MapPost("/maintenance/windows/{id:guid}/cancel", (Guid id, StaffActionRequestDto body, HttpContext http) =>
            Window(state, http, id, body, "cancel", MaintenanceWindowDtoStatus.Scheduled, irreversible: false, window =>
            {
                window.Status = MaintenanceWindowDtoStatus.Cancelled;
                window.CancelledAt = state.Now;
                state.Maintenance = null;
            }));

        admin.MapPost("/maintenance/pause", (StaffActionRequestDto body, HttpContext http) =>
        {
            lock (state.Gate)
            {
                var (staff, session, refusal) = state.StaffCaller(http);
                if ((refusal ?? state.HeavyRefusal(staff!, session!, body.Reason, body.CaseRef, body.TwoFactorCode, irreversible: true)) is { } refused)
                    return refused;
                if (state.PausedAtUt is not null) return Refuse(409, "UNIVERSE_ALREADY_PAUSED", "The universe stands already.");
                Pause(state, UniversePauseDtoReason.Staff);
                state.Record(staff!, session, "universe.pause", "universe", "clock", body.Reason, body.CaseRef);
                return Results.NoContent();
            }
        });

        admin.MapPost("/maintenance/resume", (StaffActionRequestDto body, HttpContext http) =>
        {
            lock (state.Gate)
            {
                var (staff, session, refusal) = state.StaffCaller(http);
                if ((refusal ?? state.HeavyRefusal(staff!, session!, body.Reason, body.CaseRef, body.TwoFactorCode)) is { } refused)
                    return refused;
                if (state.PausedAtUt is null) return Refuse(409, "UNIVERSE_NOT_PAUSED", "The universe runs.");
                Resume(state);
                state.Record(staff!, session, "universe.resume", "universe", "clock", body.Reason, body.CaseRef);
                return Results.NoContent();
            }
        });
    }

    /// <summary>One heavy action on a window in the state it needs.</summary>
    private static IResult Window(GameState state, HttpContext http, Guid id, StaffActionRequestDto body, string action,
        MaintenanceWindowDtoStatus from, bool irreversible, Action<MaintenanceRecord> act)
    {
        lock (state.Gate)
        {
            var (staff, session, refusal) = state.StaffCaller(http);
            if ((refusal ?? state.HeavyRefusal(staff!, session!, body.Reason, body.CaseRef, body.TwoFactorCode, irreversible)) is { } refused)
                return refused;
            if (state.Admin.MaintenanceWindows.FirstOrDefault(one => one.Id == id) is not { } window) return Refuse(404, "NOT_FOUND", "No such window.");
            if (window.Status != from) return Refuse(409, "MAINTENANCE_WINDOW_CHANGED", "The window has moved on.");
            act(window);
            state.Record(staff!, session, "maintenance." + action, "maintenance", id, body.Reason, body.CaseRef);
            return Results.NoContent();
        }
    }

    /// <summary>The window players are told of.</summary>
    private static void Announce(GameState state, MaintenanceRecord window) => state.Maintenance = new Api.MaintenanceWindowDto
    {
        Id = window.Id.ToString(), StartsAt = window.StartsAt, ExpectedEndAt = window.ExpectedEndAt, StartedAt = window.StartedAt,
        Message = Text(window.Message),
    };

    // Called under the state's lock, which GameState's own Pause and Resume take again.
    private static void Pause(GameState state, UniversePauseDtoReason reason)
    {
        state.Pause(Api.UniversePauseReason.Maintenance);
        state.Admin.Pauses.Add((reason, state.Now, null));
    }

    private static void Resume(GameState state)
    {
        state.Resume();
        if (state.Admin.Pauses.Count > 0 && state.Admin.Pauses[^1].ResumedAt is null)
            state.Admin.Pauses[^1] = state.Admin.Pauses[^1] with { ResumedAt = state.Now };
    }
}
