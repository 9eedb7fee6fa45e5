/*
 * Immutable snapshot of one announcement, holding its id, state, content and update time.
 */
namespace AlteTor.Api.Admin;

public sealed record AnnouncementInfo(Guid Id, AnnouncementState State, AnnouncementContent Content, DateTimeOffset UpdatedAt);
