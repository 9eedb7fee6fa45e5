/*
 * Shapes sent and read by the staff announcement calls: the content request used for both drafting
 * and editing, and the announcement as returned, with its id, status and last update.
 */
namespace AlteTor.Contracts.Admin;

public enum AnnouncementContentRequestDtoForm { Banner, Toast, Centre }

public enum AnnouncementAudienceDtoKind { Everyone, BelowVersion }

public enum AdminAnnouncementDtoStatus { Draft, Published, Withdrawn }

/// <summary>
/// A separate enum with the same members as the request form, so moving a value between the two
/// needs an explicit conversion.
/// </summary>
public enum AdminAnnouncementDtoForm { Banner, Toast, Centre }

public sealed class AnnouncementContentRequestDto
{
    public LocalizedTextDto Text { get; set; } = new();
    public AnnouncementContentRequestDtoForm Form { get; set; }
    public DateTimeOffset StartsAt { get; set; }
    /// <summary>
    /// EndsAt is optional, while StartsAt is always sent.
    /// </summary>
    public DateTimeOffset? EndsAt { get; set; }
    public AnnouncementAudienceDto Audience { get; set; } = new();
}

public sealed class AnnouncementAudienceDto
{
    public AnnouncementAudienceDtoKind Kind { get; set; }
    /// <summary>
    /// Version is optional; Kind chooses between Everyone and BelowVersion.
    /// </summary>
    public string? Version { get; set; }
}

public sealed class AdminAnnouncementsDto
{
    public ICollection<AdminAnnouncementDto> Announcements { get; set; } = [];
}

public sealed class AdminAnnouncementDto
{
    public Guid Id { get; set; }
    public AdminAnnouncementDtoStatus Status { get; set; }
    public LocalizedTextDto Text { get; set; } = new();
    public AdminAnnouncementDtoForm Form { get; set; }
    public DateTimeOffset StartsAt { get; set; }
    public DateTimeOffset? EndsAt { get; set; }
    public AnnouncementAudienceDto Audience { get; set; } = new();
    public DateTimeOffset UpdatedAt { get; set; }
}
