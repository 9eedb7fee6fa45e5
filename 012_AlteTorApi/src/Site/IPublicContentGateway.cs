namespace AlteTor.Api.Site;

/// <summary>
/// The public site's two reads.
/// </summary>
public interface IPublicContentGateway
{
    /// <summary>
    /// Both reads serve the public site and take no identifying input.
    /// </summary>
    Task<IReadOnlyList<CurrentAnnouncement>> AnnouncementsAsync(CancellationToken cancel);

    Task<PublicRoadmap> RoadmapAsync(CancellationToken cancel);
}
