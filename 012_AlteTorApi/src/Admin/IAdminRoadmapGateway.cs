namespace AlteTor.Api.Admin;

/// <summary>
/// The roadmap table this client edits.
/// </summary>
public interface IAdminRoadmapGateway
{
    /// <summary>The current table, exported, for the client to hold as its draft.</summary>
    Task<RoadmapDocument> ExportAsync(CancellationToken cancel);

    /// <summary>
    /// Edits go one phase or one item at a time; the exported document is never sent back whole.
    /// </summary>
    Task<RoadmapPhaseInfo> UpdatePhaseAsync(string phaseId, RoadmapPhaseEdit edit, CancellationToken cancel);

    Task<RoadmapItemInfo> UpdateItemAsync(string itemId, RoadmapItemEdit edit, CancellationToken cancel);
}
