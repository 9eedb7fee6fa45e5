using AlteTor.Api.Admin;
using AlteTor.Contracts.Api;
using AlteTor.Core;

namespace AlteTor.Api.Site;

/// <summary>Conteúdo público do site em cima de <see cref="ApiCaller"/> com um cliente anónimo.</summary>
public sealed class HttpPublicContentGateway : IPublicContentGateway
{
    private readonly AnnouncementsClient _announcements;
    private readonly RoadmapClient _roadmap;
    private readonly ApiCaller _caller;

    /// <summary><paramref name="anonymous"/> é o cliente que não leva cabeçalho nenhum.</summary>
    public HttpPublicContentGateway(HttpClient anonymous, ApiCaller caller)
    {
        ArgumentNullException.ThrowIfNull(anonymous);
        ArgumentNullException.ThrowIfNull(caller);

        _announcements = new AnnouncementsClient(anonymous) { ReadResponseAsString = true };
        _roadmap = new RoadmapClient(anonymous) { ReadResponseAsString = true };
        _caller = caller;
    }

    public async Task<IReadOnlyList<CurrentAnnouncement>> AnnouncementsAsync(CancellationToken cancel)
    {
        var current = await _caller.CallAsync(token => _announcements.GetAnnouncementsAsync(token), cancel).ConfigureAwait(false);

        var announcements = new List<CurrentAnnouncement>();
        // Announcements are materialized now, in served order. Any form other than Banner or Toast
        // shows as Centre.
        announcements.AddRange(
            from announcement in current.Announcements
                select new CurrentAnnouncement(
                announcement.Id.ToString("D"),
                new Bilingual(announcement.Text.En, announcement.Text.PtBR),
                announcement.Form switch
                {
                    AnnouncementDtoForm.Banner => AnnouncementForm.Banner,
                    AnnouncementDtoForm.Toast => AnnouncementForm.Toast,
                    _ => AnnouncementForm.Centre,
                },
                announcement.StartsAt,
                announcement.EndsAt));
        return announcements;
    }

    public async Task<PublicRoadmap> RoadmapAsync(CancellationToken cancel)
    {
        var roadmap = await _caller.CallAsync(token => _roadmap.GetRoadmapAsync(token), cancel).ConfigureAwait(false);

        int revision = roadmap.Revision;
        DateTimeOffset? updatedAt = roadmap.UpdatedAt;

        var phases = new List<RoadmapPhaseInfo>();
        // Each phase's items are listed eagerly and Refs are copied into a new collection. A
        // design other than Confirmed becomes Open. Area is lower-cased with invariant rules, so
        // the text is the same under any culture.
        phases.AddRange(
            from phase in roadmap.Phases
                select new RoadmapPhaseInfo(
                phase.Id,
                phase.Code,
                StatusOf(phase.Status.ToString()),
                TextOf(phase.Title),
                TextOf(phase.Summary),
                (from item in phase.Items
                    select new RoadmapItemInfo(
                    item.Id,
                    StatusOf(item.Status.ToString()),
                    item.Design == RoadmapItemDtoDesign.Confirmed ? RoadmapDesign.Decided : RoadmapDesign.Open,
                    item.Area.ToString().ToLowerInvariant(),
                    TextOf(item.Title),
                    TextOf(item.Description),
                    [.. item.Refs])).ToList()));

        return new PublicRoadmap(revision, updatedAt, phases);
    }

    /// <summary>
    /// The status crosses enums by name, case-sensitively, and an unknown name falls back to
    /// Planned. A numeric string also parses, giving a value RoadmapStatus may not name.
    /// </summary>
    private static RoadmapStatus StatusOf(string status)
        => Enum.TryParse<RoadmapStatus>(status, out var parsed) ? parsed : RoadmapStatus.Planned;

    private static Bilingual TextOf(LocalizedTextDto text) => new(text.En, text.PtBR);
}
