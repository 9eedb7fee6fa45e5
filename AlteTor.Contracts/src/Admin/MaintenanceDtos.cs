/*
 * Shapes of the admin maintenance view: the universe clock with its pause state, the maintenance
 * windows, and past pauses, gathered into one overview.
 */
namespace AlteTor.Contracts.Admin;

public enum UniversePauseDtoReason { Maintenance, Outage, Staff }

public enum MaintenanceWindowDtoStatus { Scheduled, Started, Ended, Cancelled }

public sealed class MaintenanceOverviewDto
{
    public AdminUniverseClockDto Clock { get; set; } = new();
    public ICollection<MaintenanceWindowDto> Windows { get; set; } = [];
    public ICollection<UniversePauseDto> Pauses { get; set; } = [];
}

public sealed class AdminUniverseClockDto
{
    public long Ut { get; set; }
    public DateTimeOffset ServerTime { get; set; }
    public bool Paused { get; set; }
    /// <summary>
    /// Reason and PausedSince are nullable beside the Paused flag; nothing in the type makes them
    /// agree with it.
    /// </summary>
    public UniversePauseDtoReason? Reason { get; set; }
    public DateTimeOffset? PausedSince { get; set; }
    public int ConsecutivePauses { get; set; }
    public DateTimeOffset? ResumedAt { get; set; }
}

public sealed class MaintenanceWindowDto
{
    public Guid Id { get; set; }
    public MaintenanceWindowDtoStatus Status { get; set; }
    public LocalizedTextDto Message { get; set; } = new();
    public DateTimeOffset StartsAt { get; set; }
    public DateTimeOffset ExpectedEndAt { get; set; }
    /// <summary>
    /// StartedAt, EndedAt and CancelledAt are nullable stamps kept apart from Status, so the type
    /// does not tie one to the other.
    /// </summary>
    public DateTimeOffset? StartedAt { get; set; }
    public DateTimeOffset? EndedAt { get; set; }
    public DateTimeOffset? CancelledAt { get; set; }
}

public sealed class UniversePauseDto
{
    public UniversePauseDtoReason Reason { get; set; }
    public DateTimeOffset PausedSince { get; set; }
    public DateTimeOffset ResumedAt { get; set; }
}
