/*
 * Shapes of the roadmap export and its edits: an export holds phases, each holding items. The
 * update requests make every field nullable, so each can be left out of a request, and the results
 * return the edited phase header or item.
 */
namespace AlteTor.Contracts.Admin;

// Status and design cross into the client's own enums by member name, so these keep exactly its names.

public enum RoadmapPhaseDtoStatus { Done, InProgress, Next, Planned }

public enum RoadmapItemDtoStatus { Done, InProgress, Next, Planned }

public enum RoadmapItemDtoDesign { Decided, Open }

public enum RoadmapItemDtoArea { Economy, Industry, Logistics, Interface, Platform }

/// <summary>
/// The update enums repeat the members of the phase and item enums as separate types, so values
/// pass between them by name, not by type.
/// </summary>
public enum UpdateRoadmapPhaseRequestDtoStatus { Done, InProgress, Next, Planned }

public enum UpdateRoadmapItemRequestDtoStatus { Done, InProgress, Next, Planned }

public enum UpdateRoadmapItemRequestDtoDesign { Decided, Open }

public sealed class RoadmapExportDto
{
    /// <summary>
    /// SchemaVersion is an int at the top of the export, beside the phases.
    /// </summary>
    public int SchemaVersion { get; set; }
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

public sealed class RoadmapItemDto
{
    public string Id { get; set; } = "";
    public RoadmapItemDtoStatus Status { get; set; }
    public RoadmapItemDtoDesign Design { get; set; }
    public RoadmapItemDtoArea Area { get; set; }
    public LocalizedTextDto Title { get; set; } = new();
    public LocalizedTextDto Description { get; set; } = new();
    /// <summary>
    /// Refs is a list of plain strings with no stated format.
    /// </summary>
    public ICollection<string> Refs { get; set; } = [];
}

/// <summary>
/// The header carries the phase fields without Items, so a phase update returns no item list.
/// </summary>
public sealed class RoadmapPhaseHeaderDto
{
    public string Id { get; set; } = "";
    public string Code { get; set; } = "";
    public RoadmapPhaseDtoStatus Status { get; set; }
    public LocalizedTextDto Title { get; set; } = new();
    public LocalizedTextDto Summary { get; set; } = new();
}

public sealed class UpdateRoadmapPhaseRequestDto
{
    public UpdateRoadmapPhaseRequestDtoStatus? Status { get; set; }
    public LocalizedTextDto? Title { get; set; }
    public LocalizedTextDto? Summary { get; set; }
}

public sealed class UpdateRoadmapPhaseResultDto
{
    public RoadmapPhaseHeaderDto Phase { get; set; } = new();
}

public sealed class UpdateRoadmapItemRequestDto
{
    public UpdateRoadmapItemRequestDtoStatus? Status { get; set; }
    public UpdateRoadmapItemRequestDtoDesign? Design { get; set; }
    public LocalizedTextDto? Title { get; set; }
    public LocalizedTextDto? Description { get; set; }
}

public sealed class UpdateRoadmapItemResultDto
{
    public RoadmapItemDto Item { get; set; } = new();
}
