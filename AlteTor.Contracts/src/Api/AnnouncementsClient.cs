/*
 * Client for the announcements currently shown: one GET through a Wire over the given HttpClient,
 * decoded into a list.
 */
namespace AlteTor.Contracts.Api;

/// <summary>The announcements showing now, <c>/v1/announcements</c>.</summary>
public sealed class AnnouncementsClient(HttpClient http)
{
    private readonly Wire _wire = new(http);

    public bool ReadResponseAsString { get => _wire.AsString; set => _wire.AsString = value; }

    public Task<AnnouncementListDto> GetAnnouncementsAsync(CancellationToken cancel) =>
        _wire.SendAsync<AnnouncementListDto>(HttpMethod.Get, "/v1/announcements", null, cancel);
}

public enum AnnouncementDtoForm { Banner, Toast, Centre }

public sealed class AnnouncementListDto
{
    public ICollection<AnnouncementDto> Announcements { get; set; } = [];
}

public sealed class AnnouncementDto
{
    public Guid Id { get; set; }
    public LocalizedTextDto Text { get; set; } = new();
    public AnnouncementDtoForm Form { get; set; }
    public DateTimeOffset StartsAt { get; set; }
    /// <summary>
    /// EndsAt is nullable while StartsAt is required, so an announcement can carry no end.
    /// </summary>
    public DateTimeOffset? EndsAt { get; set; }
}
