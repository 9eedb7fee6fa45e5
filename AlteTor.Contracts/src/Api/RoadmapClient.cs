/*
 * Fetches the roadmap's latest revision from /v1/roadmap through one Wire and defines its shape:
 * phases, each with a status and a localized title and summary, holding items that carry their own
 * status, design state, area and references.
 */
namespace AlteTor.Contracts.Api;

/// <summary>The public roadmap's latest revision, <c>/v1/roadmap</c>.</summary>
public sealed class RoadmapClient(HttpClient http)
{
    private readonly Wire _wire = new(http);

    public bool ReadResponseAsString { get => _wire.AsString; set => _wire.AsString = value; }

    public Task<RoadmapDto> GetRoadmapAsync(CancellationToken cancel) =>
        _wire.SendAsync<RoadmapDto>(HttpMethod.Get, "/v1/roadmap", null, cancel);
}

/// <summary>
/// No converter is attached to these enums; under a snake_case converter such as
/// TolerantEnumConverter, InProgress would travel as in_progress.
/// </summary>
public enum RoadmapPhaseDtoStatus { Done, InProgress, Next, Planned }

public enum RoadmapItemDtoStatus { Done, InProgress, Next, Planned }

/// <summary>Confirmed is what the console calls decided.</summary>
public enum RoadmapItemDtoDesign { [System.Text.Json.Serialization.JsonStringEnumMemberName("decided")] Confirmed, Open }

public enum RoadmapItemDtoArea { Economy, Industry, Logistics, Interface, Platform }

/// <summary>
/// UpdatedAt is nullable and null when the answer omits it; Revision reads 0 when omitted.
/// </summary>
public sealed class RoadmapDto
{
    public int Revision { get; set; }
    public DateTimeOffset? UpdatedAt { get; set; }
    public ICollection<RoadmapPhaseDto> Phases { get; set; } = [];
}

public sealed class RoadmapPhaseDto
{
    public string Id { get; set; } = "";
    public string Code { get; set; } = "";
    public RoadmapPhaseDtoStatus Status { get; set; }
    public LocalizedTextDto Title { get; set; } = new();
    public LocalizedTextDto Summary { get; set; } = new();
    public ICollection<RoadmapItemDto> Items { get; set; } = [];
}

/// <summary>
/// Refs starts as an empty list, so an item with no refs field still enumerates.
/// </summary>
public sealed class RoadmapItemDto
{
    public string Id { get; set; } = "";
    public RoadmapItemDtoStatus Status { get; set; }
    public RoadmapItemDtoDesign Design { get; set; }
    public RoadmapItemDtoArea Area { get; set; }
    public LocalizedTextDto Title { get; set; } = new();
    public LocalizedTextDto Description { get; set; } = new();
    public ICollection<string> Refs { get; set; } = [];
}
