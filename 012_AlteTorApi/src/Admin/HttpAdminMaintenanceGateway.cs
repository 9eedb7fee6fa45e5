/*
 * Translates the universe maintenance contract into calls on the generated admin HTTP client, and
 * maps the replies back to domain records. Every request is handed to the shared ApiCaller as a
 * delegate that takes the caller's token. The gateway keeps no state beyond the client and caller
 * set in the constructor. The read converts the overview DTO into clock, window and pause records.
 * Each write copies the staff reason, case reference and two-factor code into a request body.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AlteTor.Contracts.Admin;

namespace AlteTor.Api.Admin;

/// <summary>
/// Administração da janela e da pausa do universo contra o back-end real.
/// </summary>
public sealed class HttpAdminMaintenanceGateway : IAdminMaintenanceGateway
{
    private readonly AdminClient _client;
    private readonly ApiCaller _caller;

    public HttpAdminMaintenanceGateway(ApiPipeline pipeline, ApiCaller caller)
    {
        // Both arguments are checked first, so a null pipeline fails with ArgumentNullException
        // rather than a NullReferenceException when Authenticated is read below.
        ArgumentNullException.ThrowIfNull(pipeline);
        ArgumentNullException.ThrowIfNull(caller);

        _client = new AdminClient(pipeline.Authenticated) { ReadResponseAsString = true };
        _caller = caller;
    }

    public async Task<MaintenanceOverview> OverviewAsync(CancellationToken cancel)
    {
        MaintenanceOverviewDto overview = await _caller.CallAsync(
            token => _client.AdminMaintenanceOverviewAsync(token),
            cancel).ConfigureAwait(false);

        AdminUniverseClockDto clock = overview.Clock;
        // The clock's optional reason becomes its lower-cased enum name, or null when absent. A
        // window status whose name has no match in MaintenanceWindowState falls back to Scheduled
        // instead of throwing. Pause reasons are lower-cased the same way but are read without a
        // null check.
        return new MaintenanceOverview(
            new MaintenanceClock(
                clock.Ut,
                clock.ServerTime,
                clock.Paused,
                clock.Reason is { } reason ? reason.ToString().ToLowerInvariant() : null,
                clock.PausedSince,
                clock.ConsecutivePauses,
                clock.ResumedAt),
            [.. overview.Windows.Select(window => new MaintenanceWindowInfo(
                window.Id,
                Enum.TryParse(window.Status.ToString(), out MaintenanceWindowState state) ? state : MaintenanceWindowState.Scheduled,
                new Bilingual(window.Message.En, window.Message.PtBR),
                window.StartsAt,
                window.ExpectedEndAt,
                window.StartedAt,
                window.EndedAt,
                window.CancelledAt))],
            [.. overview.Pauses.Select(pause => new UniversePauseInfo(
                pause.Reason.ToString().ToLowerInvariant(),
                pause.PausedSince,
                pause.ResumedAt))]);
    }

    public Task ScheduleAsync(MaintenanceSchedule schedule, AdminReason reason, CancellationToken cancel)
    {
        ArgumentNullException.ThrowIfNull(schedule);
        ArgumentNullException.ThrowIfNull(reason);

        // The start time is converted to UTC before it is sent. The body is built once, here, and
        // captured by the delegate below.
        var body = new ScheduleMaintenanceRequestDto
        {
            Reason = reason.Reason,
            CaseRef = reason.CaseRef,
            TwoFactorCode = reason.TwoFactorCode,
            Message = new LocalizedTextDto { En = schedule.Message.En, PtBR = schedule.Message.PtBr },
            StartsAt = schedule.StartsAt.ToUniversalTime(),
            ExpectedMinutes = schedule.ExpectedMinutes,
        };
        return _caller.CallAsync(
            token => _client.AdminMaintenanceScheduleWindowAsync(body, token),
            cancel);
    }

    public Task StartAsync(Guid id, AdminReason reason, CancellationToken cancel) =>
        _caller.CallAsync(token => _client.AdminMaintenanceStartWindowAsync(IdOf(id), BodyOf(reason), token), cancel);

    public Task EndAsync(Guid id, AdminReason reason, CancellationToken cancel) =>
        _caller.CallAsync(token => _client.AdminMaintenanceEndWindowAsync(IdOf(id), BodyOf(reason), token), cancel);

    public Task CancelAsync(Guid id, AdminReason reason, CancellationToken cancel) =>
        _caller.CallAsync(token => _client.AdminMaintenanceCancelWindowAsync(IdOf(id), BodyOf(reason), token), cancel);

    public Task PauseAsync(AdminReason reason, CancellationToken cancel) =>
        _caller.CallAsync(token => _client.AdminMaintenancePauseUniverseAsync(BodyOf(reason), token), cancel);

    public Task ResumeAsync(AdminReason reason, CancellationToken cancel) =>
        _caller.CallAsync(token => _client.AdminMaintenanceResumeUniverseAsync(BodyOf(reason), token), cancel);

    /// <summary>
    /// Formats the id as 32 hex digits in hyphen-separated groups, the same layout Guid.ToString()
    /// produces, for the route segment.
    /// </summary>
    private static string IdOf(Guid id) => id.ToString("D");

    /// <summary>
    /// The calls above invoke this inside their delegates, so a null reason throws only once the
    /// delegate is run, not when the public method is entered.
    /// </summary>
    private static StaffActionRequestDto BodyOf(AdminReason reason)
    {
        ArgumentNullException.ThrowIfNull(reason);
        return new StaffActionRequestDto
        {
            Reason = reason.Reason,
            CaseRef = reason.CaseRef,
            TwoFactorCode = reason.TwoFactorCode,
        };
    }
}
