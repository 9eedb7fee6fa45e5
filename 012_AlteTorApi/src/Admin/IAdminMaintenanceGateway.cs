/*
 * Declares the maintenance calls: one overview read, scheduling a window, moving a window by id
 * through start, end or cancel, and pausing or resuming globally. Every write carries an admin
 * reason.
 */
namespace AlteTor.Api.Admin;

/// <summary>
/// The whole maintenance surface: one global switch and the announced windows.
/// </summary>
public interface IAdminMaintenanceGateway
{
    Task<MaintenanceOverview> OverviewAsync(CancellationToken cancel);

    Task ScheduleAsync(MaintenanceSchedule schedule, AdminReason reason, CancellationToken cancel);

    Task StartAsync(Guid id, AdminReason reason, CancellationToken cancel);

    Task EndAsync(Guid id, AdminReason reason, CancellationToken cancel);

    Task CancelAsync(Guid id, AdminReason reason, CancellationToken cancel);

    Task PauseAsync(AdminReason reason, CancellationToken cancel);

    Task ResumeAsync(AdminReason reason, CancellationToken cancel);
}
