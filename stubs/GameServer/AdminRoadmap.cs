// A stand-in for the game's backend: the roadmap's staff edit — the published roadmap (GameState.Roadmap)
// exported whole, then changed one phase or one item at a time, each change a new revision.
using AlteTor.Contracts.Admin;
using Api = AlteTor.Contracts.Api;

namespace AlteTor.Stubs.GameServer;

public sealed partial class GameServerApp
{
    private static void MapAdminRoadmap(RouteGroupBuilder admin, GameState state)
    {
        admin.MapGet("/roadmap", (HttpContext http) =>
        {
            lock (state.Gate)
            {
                var (_, _, refusal) = state.StaffCaller(http);
                return refusal ?? Json(new RoadmapExportDto
                {
                    SchemaVersion = 1,
                    Phases = [.. state.Roadmap.Phases.Select(phase => new RoadmapPhaseDto
                    {
                        Id = phase.Id, Code = phase.Code, Status = By<RoadmapPhaseDtoStatus>(phase.Status), Title = Text(phase.Title), Summary = Text(phase.Summary),
                        Items = [.. phase.Items.Select(Item)],
                    })],
                });
            }
        });

        admin.MapPatch("/roadmap/phases/{phaseId}", (string phaseId, UpdateRoadmapPhaseRequestDto body, HttpContext http) =>
        {
            lock (state.Gate)
            {
                var (staff, session, refusal) = state.StaffCaller(http);
                if (refusal is not null) return refusal;
                if (state.Roadmap.Phases.FirstOrDefault(one => one.Id == phaseId) is not { } phase) return Refuse(404, "NOT_FOUND", "No such phase.");
                if (body.Status is { } status) phase.Status = By<Api.RoadmapPhaseDtoStatus>(status);
                if (body.Title is { } title) phase.Title = Text(title);
                if (body.Summary is { } summary) phase.Summary = Text(summary);
                Revised(state);
                state.Record(staff!, session, "roadmap.phase", "roadmap", phaseId);
                return Json(new UpdateRoadmapPhaseResultDto
                {
                    Phase = new RoadmapPhaseHeaderDto
                    {
                        Id = phase.Id, Code = phase.Code, Status = By<RoadmapPhaseDtoStatus>(phase.Status), Title = Text(phase.Title), Summary = Text(phase.Summary),
                    },
                });
            }
        });

        admin.MapPatch("/roadmap/items/{itemId}", (string itemId, UpdateRoadmapItemRequestDto body, HttpContext http) =>
        {
            lock (state.Gate)
            {
                var (staff, session, refusal) = state.StaffCaller(http);
                if (refusal is not null) return refusal;
                if (state.Roadmap.Phases.SelectMany(one => one.Items).FirstOrDefault(one => one.Id == itemId) is not { } item)
                    return Refuse(404, "NOT_FOUND", "No such item.");
                if (body.Status is { } status) item.Status = By<Api.RoadmapItemDtoStatus>(status);
                if (body.Design is { } design) item.Design = design == UpdateRoadmapItemRequestDtoDesign.Open ? Api.RoadmapItemDtoDesign.Open : Api.RoadmapItemDtoDesign.Confirmed;
                if (body.Title is { } title) item.Title = Text(title);
                if (body.Description is { } description) item.Description = Text(description);
                Revised(state);
                state.Record(staff!, session, "roadmap.item", "roadmap", itemId);
                return Json(new UpdateRoadmapItemResultDto { Item = Item(item) });
            }
        });
    }

    private static void Revised(GameState state)
    {
        state.Roadmap.Revision++;
        state.Roadmap.UpdatedAt = state.Now;
    }

    private static RoadmapItemDto Item(Api.RoadmapItemDto item) => new()
    {
        Id = item.Id, Status = By<RoadmapItemDtoStatus>(item.Status), Design = item.Design == Api.RoadmapItemDtoDesign.Open ? RoadmapItemDtoDesign.Open : RoadmapItemDtoDesign.Decided,
        Area = By<RoadmapItemDtoArea>(item.Area), Title = Text(item.Title), Description = Text(item.Description), Refs = [.. item.Refs],
    };

    /// <summary>The same member under the other side's enum, by name.</summary>
    private static T By<T>(Enum value) where T : struct, Enum => Enum.Parse<T>(value.ToString());

    private static LocalizedTextDto Text(Api.LocalizedTextDto text) => new() { En = text.En, PtBR = text.PtBR };

    private static Api.LocalizedTextDto Text(LocalizedTextDto text) => new() { En = text.En, PtBR = text.PtBR };
}
