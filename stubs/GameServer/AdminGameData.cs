// A stand-in for the game's backend: the game-data desk over the bundles the server holds (GameData.cs) —
// each uploaded bundle validated (its schema, and the items and buildings its recipes name), its diff
// against the bundle live now, and an activation scheduled at a universe time, which then goes live.
using System.Text.Json;
using AlteTor.Contracts.Admin;
using AlteTor.Contracts.Api;

namespace AlteTor.Stubs.GameServer;

public sealed partial class AdminDesk
{
    /// <summary>When the desk first saw each bundle.</summary>
    internal Dictionary<string, DateTimeOffset> BundleSeen { get; } = new(StringComparer.Ordinal);

    /// <summary>The universe time each scheduled bundle goes live at.</summary>
    internal Dictionary<string, long> BundleScheduled { get; } = new(StringComparer.Ordinal);

    /// <summary>Bundles that were live once and were replaced.</summary>
    internal HashSet<string> BundleRetired { get; } = new(StringComparer.Ordinal);

    /// <summary>Puts each scheduled bundle whose time has come live, retiring the one before it.</summary>
    private static void ActivateDue(GameState state)
    {
        foreach (var (hash, at) in state.Admin.BundleScheduled.Where(pair => pair.Value <= state.UniverseTime).ToList())
        {
            state.Admin.BundleScheduled.Remove(hash);
            state.Admin.BundleRetired.Add(state.CurrentGameData.Hash);
            state.Admin.BundleRetired.Remove(hash);
            state.CurrentGameData = new GameDataVersionDto { Hash = hash, Source = GameDataSource.Published, ActivatedUt = at };
        }
    }
}

public sealed partial class GameServerApp
{
    private static readonly (GameDataFile File, string Name)[] DataFiles = [(GameDataFile.Items, "items"), (GameDataFile.Recipes, "recipes"), (GameDataFile.Buildings, "buildings")];

    private static void MapAdminGameData(RouteGroupBuilder admin, GameState state)
    {
        admin.MapGet("/gamedata", (HttpContext http) =>
        {
            lock (state.Gate)
            {
                var (_, _, refusal) = state.StaffCaller(http);
                if (refusal is not null) return refusal;
                state.Admin.Due(state);
                return Json(new GameDataBundleListDto
                {
                    Items = [.. state.GameDataBundles.Keys.Select(hash => Summary(state, hash, new GameDataBundleSummaryDto())).OrderByDescending(one => one.CreatedAt)],
                });
            }
        });

        admin.MapGet("/gamedata/{hash}", (string hash, HttpContext http) =>
        {
            lock (state.Gate)
            {
                var (_, _, refusal) = state.StaffCaller(http);
                if (refusal is not null) return refusal;
                if (!state.GameDataBundles.ContainsKey(hash)) return Refuse(404, "NOT_FOUND", "No bundle has this hash.");
                state.Admin.Due(state);
                var detail = Summary(state, hash, new GameDataBundleDetailDto());
                detail.Report = new GameDataReportDto { Results = Validate(state.GameDataBundles[hash]) };
                return Json(detail);
            }
        });

        admin.MapGet("/gamedata/{hash}/diff", (string hash, string? against, HttpContext http) =>
        {
            lock (state.Gate)
            {
                var (_, _, refusal) = state.StaffCaller(http);
                if (refusal is not null) return refusal;
                if (!state.GameDataBundles.TryGetValue(hash, out var bundle)) return Refuse(404, "NOT_FOUND", "No bundle has this hash.");
                var changes = new List<GameDataChangeDto>();
                if (against is not null)
                {
                    if (!state.GameDataBundles.TryGetValue(against, out var before)) return Refuse(404, "NOT_FOUND", "No bundle has that hash.");
                    foreach (var (file, name) in DataFiles)
                    {
                        var old = Entries(before, name);
                        var now = Entries(bundle, name);
                        foreach (var id in old.Keys.Union(now.Keys).Order(StringComparer.Ordinal))
                        {
                            var kind = !old.ContainsKey(id) ? GameDataChangeDtoKind.Added : !now.ContainsKey(id) ? GameDataChangeDtoKind.Removed
                                : old[id] != now[id] ? GameDataChangeDtoKind.Changed : (GameDataChangeDtoKind?)null;
                            if (kind is { } changed)
                                changes.Add(new GameDataChangeDto { File = file, Path = id, Kind = changed, Before = old.GetValueOrDefault(id, ""), After = now.GetValueOrDefault(id, "") });
                        }
                    }
                }
                return Json(new GameDataDiffDto
                {
                    Against = against ?? "",
                    Summary = new GameDataDiffSummaryDto
                    {
                        Added = changes.Count(one => one.Kind == GameDataChangeDtoKind.Added),
                        Removed = changes.Count(one => one.Kind == GameDataChangeDtoKind.Removed),
                        Changed = changes.Count(one => one.Kind == GameDataChangeDtoKind.Changed),
                    },
                    Changes = changes,
                });
            }
        });

        admin.MapPost("/gamedata/{hash}/activation", (string hash, ScheduleGameDataActivationDto body, HttpContext http) =>
        {
            lock (state.Gate)
            {
                var (staff, session, refusal) = state.StaffCaller(http);
                if (refusal is not null) return refusal;
                if (!state.GameDataBundles.ContainsKey(hash)) return Refuse(404, "NOT_FOUND", "No bundle has this hash.");
                if (state.HeavyRefusal(staff!, session!, body.Reason, body.CaseRef, body.TwoFactorCode, irreversible: true, linkRequired: true) is { } heavy)
                    return heavy;
                var bundle = Summary(state, hash, new GameDataBundleSummaryDto());
                if (bundle.Status != GameDataBundleStatus.Draft || state.Admin.BundleScheduled.Count > 0)
                    return Refuse(409, "CONFLICT", "Only a bundle that passed, while no other is scheduled, goes live.");
                if (body.AtUt <= state.UniverseTime) return Refuse(400, "VALIDATION_FAILED", "The activation lies ahead of the universe's time.");
                state.Admin.BundleScheduled[hash] = body.AtUt;
                state.Record(staff!, session, "gamedata.schedule", "gamedata", hash, body.Reason, body.CaseRef);
                return Results.NoContent();
            }
        });

        admin.MapPost("/gamedata/{hash}/activation/cancel", (string hash, CancelGameDataActivationDto body, HttpContext http) =>
        {
            lock (state.Gate)
            {
                var (staff, session, refusal) = state.StaffCaller(http);
                if (refusal is not null) return refusal;
                if (state.HeavyRefusal(staff!, session!, body.Reason, body.CaseRef, body.TwoFactorCode, irreversible: true, linkRequired: true) is { } heavy)
                    return heavy;
                state.Admin.Due(state);
                if (!state.Admin.BundleScheduled.Remove(hash)) return Refuse(409, "CONFLICT", "This bundle is not scheduled.");
                state.Record(staff!, session, "gamedata.cancel", "gamedata", hash, body.Reason, body.CaseRef);
                return Results.NoContent();
            }
        });
    }

    private static T Summary<T>(GameState state, string hash, T summary) where T : GameDataBundleSummaryDto
    {
        var blocking = Validate(state.GameDataBundles[hash]).Where(result => result.Blocks).Sum(result => result.Problems.Count);
        var seen = state.Admin.BundleSeen.TryGetValue(hash, out var at) ? at : state.Admin.BundleSeen[hash] = state.Now;
        var live = state.CurrentGameData.Hash == hash;
        summary.Hash = hash;
        summary.BuiltFrom = state.CurrentGameData.Source == GameDataSource.Seed && live ? "seed" : "upload";
        summary.Status = live ? GameDataBundleStatus.Active
            : state.Admin.BundleScheduled.ContainsKey(hash) ? GameDataBundleStatus.Scheduled
            : state.Admin.BundleRetired.Contains(hash) ? GameDataBundleStatus.Retired
            : blocking > 0 ? GameDataBundleStatus.ValidationFailed : GameDataBundleStatus.Draft;
        summary.Passed = blocking == 0;
        summary.BlockingProblems = blocking;
        summary.CreatedAt = seen;
        summary.ScheduledUt = state.Admin.BundleScheduled.TryGetValue(hash, out var scheduled) ? scheduled : null;
        summary.ActivatedUt = live ? state.CurrentGameData.ActivatedUt : null;
        return summary;
    }

    /// <summary>Each file's entries by id, as JSON text.</summary>
    private static Dictionary<string, string> Entries(JsonElement bundle, string name)
    {
        var entries = new Dictionary<string, string>(StringComparer.Ordinal);
        if (bundle.TryGetProperty(name, out var file) && file.TryGetProperty(name, out var list) && list.ValueKind == JsonValueKind.Array)
            foreach (var entry in list.EnumerateArray())
                if (entry.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String)
                    entries.TryAdd(id.GetString()!, entry.GetRawText());
        return entries;
    }

    /// <summary>The validators the desk runs: the schema and the references block; the cost model is not run here.</summary>
    private static List<GameDataValidatorResultDto> Validate(JsonElement bundle)
    {
        var schema = new List<GameDataProblemDto>();
        foreach (var (_, name) in DataFiles)
        {
            if (!bundle.TryGetProperty(name, out var file) || !file.TryGetProperty(name, out var list) || list.ValueKind != JsonValueKind.Array)
            {
                schema.Add(new GameDataProblemDto { Check = "file", Message = $"{name} holds no list of {name}." });
                continue;
            }
            var ids = list.EnumerateArray().Select(entry => entry.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String ? id.GetString() : null).ToList();
            if (ids.Contains(null)) schema.Add(new GameDataProblemDto { Check = "id", Message = $"An entry of {name} has no id." });
            foreach (var twice in ids.OfType<string>().GroupBy(id => id).Where(group => group.Count() > 1))
                schema.Add(new GameDataProblemDto { Check = "unique", Message = $"{name} holds {twice.Key} twice." });
        }

        var references = new List<GameDataProblemDto>();
        var items = Entries(bundle, "items");
        var buildings = Entries(bundle, "buildings");
        foreach (var (id, text) in Entries(bundle, "recipes"))
        {
            using var recipe = JsonDocument.Parse(text);
            if (recipe.RootElement.TryGetProperty("building", out var building) && !buildings.ContainsKey(building.GetString() ?? ""))
                references.Add(new GameDataProblemDto { Check = "building", Message = $"{id} names the unknown building {building}." });
            foreach (var side in new[] { "inputs", "outputs" })
                if (recipe.RootElement.TryGetProperty(side, out var lines) && lines.ValueKind == JsonValueKind.Array)
                    foreach (var line in lines.EnumerateArray())
                        if (!line.TryGetProperty("item", out var item) || !items.ContainsKey(item.GetString() ?? ""))
                            references.Add(new GameDataProblemDto { Check = "item", Message = $"{id} names an unknown item in its {side}." });
        }

        return
        [
            new() { Validator = GameDataValidator.Schema, Blocks = true, Status = schema.Count == 0 ? GameDataValidatorStatus.Passed : GameDataValidatorStatus.Failed, Problems = schema },
            new() { Validator = GameDataValidator.References, Blocks = true, Status = references.Count == 0 ? GameDataValidatorStatus.Passed : GameDataValidatorStatus.Failed, Problems = references },
            new() { Validator = GameDataValidator.CostConstants, Blocks = false, Status = GameDataValidatorStatus.NotRun },
        ];
    }
}
