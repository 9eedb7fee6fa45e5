using AlteTor.Api.Admin;


namespace AlteTor.Api.Site;


/// <summary>The announcement the public site is showing right now: its id, its two texts and the frame around them.</summary>
/// <param name="EndsAt">Null while still open.</param>
public sealed record CurrentAnnouncement(
    string Id,
    Bilingual Text,
    AnnouncementForm Form,
    DateTimeOffset StartsAt,
    DateTimeOffset? EndsAt);
