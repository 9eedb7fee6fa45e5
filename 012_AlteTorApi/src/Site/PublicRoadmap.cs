using AlteTor.Api.Admin;


namespace AlteTor.Api.Site;


/// <summary>The latest revision of the site's roadmap — what the public endpoint answers.</summary>
/// <param name="Revision">Zero when there is no revision yet.</param>
public sealed record PublicRoadmap(
    int Revision,
    DateTimeOffset? UpdatedAt,
    IReadOnlyList<RoadmapPhaseInfo> Phases)
{
    /// <summary>No revision yet, or one without a phase.</summary>
    public bool Empty => Revision == 0 || Phases.Count == 0;
}
