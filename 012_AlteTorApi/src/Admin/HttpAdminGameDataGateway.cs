/*
 * Turns the admin game-data HTTP responses into UI records. Each public method hands its client
 * call to the shared ApiCaller as a lambda that takes a token. List and Show map lifecycle
 * statuses through StateOf. Show also copies the validator rows and decodes the cost breakdown
 * from the CostConstants row's details, using helpers that fall back to empty text or 0.0 instead
 * of throwing. Diff maps file enums to file names, while Schedule and Cancel copy the AdminReason
 * fields into request bodies.
 */
using System.Text.Json;
using AlteTor.Contracts.Admin;

namespace AlteTor.Api.Admin;

/// <summary>
/// Adapter: <see cref="IAdminGameDataGateway"/> over the mounted <c>/v1/admin/gamedata</c> routes.
/// Lifecycle and validator discriminators are mapped onto the UI vocabulary; per-file diff changes
/// and validator rows are copied into plain records. The cost breakdown rides the server's detail
/// blob as a JSON element and is decoded here into plain rows.
/// </summary>
public sealed class HttpAdminGameDataGateway : IAdminGameDataGateway {

    private readonly AdminClient _client;
    private readonly ApiCaller _caller;

    public HttpAdminGameDataGateway(ApiPipeline pipeline, ApiCaller caller) {
        ArgumentNullException.ThrowIfNull(pipeline);
        ArgumentNullException.ThrowIfNull(caller);
        _client = new AdminClient(pipeline.Authenticated) { ReadResponseAsString = true };
        _caller = caller;
    }

    /// <inheritdoc/>
    public async Task<IReadOnlyList<GameDataBundleInfo>> ListAsync(CancellationToken cancel) {
        // The caller gets both the lambda and cancel, so the token the client sees is whatever
        // ApiCaller passes in, not cancel directly.
        var list = await _caller.CallAsync(
            token => _client.AdminGameDataListAsync(token), cancel).ConfigureAwait(false);
        var items = new List<GameDataBundleInfo>();
        items.AddRange(list.Items.Select(ToInfo));
        return items;
    }

    /// <inheritdoc/>
    public async Task<GameDataBundleDetail> ShowAsync(string hash, CancellationToken cancel) {
        var bundle = await _caller.CallAsync(
            token => _client.AdminGameDataShowAsync(hash, token), cancel).ConfigureAwait(false);
        var info = new GameDataBundleInfo(
            bundle.Hash, bundle.BuiltFrom, StateOf(bundle.Status), bundle.Passed,
            bundle.BlockingProblems, bundle.CreatedAt, bundle.ScheduledUt, bundle.ActivatedUt);
        // The validator name is the enum member name in camel case, so CostConstants becomes
        // costConstants.
        var rows = bundle.Report.Results.Select(row => new ValidatorRow(
            JsonNamingPolicy.CamelCase.ConvertName(row.Validator.ToString()),
            row.Blocks,
            RowStateOf(row.Status),
            row.Problems.Select(problem => new ValidatorProblem(problem.Check, problem.Message)).ToList()))
            .ToList();
        // If no row is CostConstants, cost is null and CostsOf gets null, which yields an empty
        // list. If several rows match, only the first is decoded.
        var cost = bundle.Report.Results.FirstOrDefault(row => row.Validator == GameDataValidator.CostConstants);
        return new GameDataBundleDetail(info, rows, CostsOf(cost?.Details));
    }

    /// <inheritdoc/>
    public async Task<GameDataDiff> DiffAsync(string hash, string against, CancellationToken cancel) {
        var diff = await _caller.CallAsync(
            token => _client.AdminGameDataDiffAsync(hash, against, token), cancel).ConfigureAwait(false);
        var changes = new List<GameDataChange>();
        // Kind is sent as its lowercased enum member name, so a member named Added would read
        // added.
        changes.AddRange(diff.Changes.Select(change => new GameDataChange(
            FileOf(change.File), change.Path, change.Kind.ToString().ToLowerInvariant(),
            change.Before, change.After)));
        // The added, removed and changed totals come from the server's summary, not from counting
        // the changes list.
        return new GameDataDiff(
            diff.Against, diff.Summary.Added, diff.Summary.Removed, diff.Summary.Changed, changes);
    }

    /// <inheritdoc/>
    public Task ScheduleAsync(string hash, long atUt, AdminReason reason, CancellationToken cancel) {
        ArgumentNullException.ThrowIfNull(reason);
        // Only reason is checked for null here; hash and the reason's fields are passed as they
        // are.
        var body = new ScheduleGameDataActivationDto {
            AtUt = atUt, Reason = reason.Reason, CaseRef = reason.CaseRef,
            TwoFactorCode = reason.TwoFactorCode,
        };
        return _caller.CallAsync(
            token => _client.AdminGameDataActivationScheduleAsync(hash, body, token), cancel);
    }

    /// <inheritdoc/>
    public Task CancelAsync(string hash, AdminReason reason, CancellationToken cancel) {
        ArgumentNullException.ThrowIfNull(reason);
        var body = new CancelGameDataActivationDto {
            Reason = reason.Reason, CaseRef = reason.CaseRef, TwoFactorCode = reason.TwoFactorCode,
        };
        return _caller.CallAsync(
            token => _client.AdminGameDataActivationCancelAsync(hash, body, token), cancel);
    }

    /// <summary>
    /// Builds the same GameDataBundleInfo fields, in the same order, as ShowAsync does from the
    /// detail DTO, so a change to one should be mirrored in the other.
    /// </summary>
    private static GameDataBundleInfo ToInfo(GameDataBundleSummaryDto bundle) => new(
        bundle.Hash, bundle.BuiltFrom, StateOf(bundle.Status), bundle.Passed,
        bundle.BlockingProblems, bundle.CreatedAt, bundle.ScheduledUt, bundle.ActivatedUt);

    /// <summary>Server lifecycle discriminator → UI state vocabulary.</summary>
    private static GameDataBundleState StateOf(GameDataBundleStatus status) => status switch {
        GameDataBundleStatus.Draft => GameDataBundleState.Draft,
        GameDataBundleStatus.ValidationFailed => GameDataBundleState.Gated,
        GameDataBundleStatus.Scheduled => GameDataBundleState.Scheduled,
        GameDataBundleStatus.Active => GameDataBundleState.Active,
        GameDataBundleStatus.Retired => GameDataBundleState.Retired,
        _ => GameDataBundleState.Unknown,
    };

    /// <summary>Server validator-row outcome discriminator → UI row state vocabulary.</summary>
    private static ValidatorState RowStateOf(GameDataValidatorStatus status) => status switch {
        GameDataValidatorStatus.Passed => ValidatorState.Passed,
        GameDataValidatorStatus.Failed => ValidatorState.Failed,
        GameDataValidatorStatus.Reported => ValidatorState.Reported,
        GameDataValidatorStatus.NotRun => ValidatorState.NotRun,
        _ => ValidatorState.Unknown,
    };

    /// <summary>
    /// Any file value not listed maps to "?" rather than failing.
    /// </summary>
    private static string FileOf(GameDataFile file) => file switch {
        GameDataFile.Items => "items.json",
        GameDataFile.Recipes => "recipes.json",
        GameDataFile.Buildings => "buildings.json",
        _ => "?",
    };

    /// <summary>Decodes the cost-constants audit blob's per-item breakdown into plain rows.</summary>
    private static IReadOnlyList<CostRow> CostsOf(object? details) {
        // Details must be a JsonElement object holding an "items" array. A null value, any other
        // runtime type, or another JSON shape yields an empty list.
        if (details is not JsonElement element
            || element.ValueKind != JsonValueKind.Object
            || !element.TryGetProperty("items", out var items)
            || items.ValueKind != JsonValueKind.Array) {
            return Array.Empty<CostRow>();
        }
        var rows = new List<CostRow>();
        foreach (var item in items.EnumerateArray()) {
            // Entries that are not objects, or that lack a "cost" object, are skipped silently, so
            // there can be fewer rows than array entries.
            if (item.ValueKind != JsonValueKind.Object || !item.TryGetProperty("cost", out var cost)
                || cost.ValueKind != JsonValueKind.Object) {
                continue;
            }
            // A missing name leaves a default JsonElement whose ValueKind is Undefined, so TextOf
            // returns "" for both en and ptBR.
            var name = item.TryGetProperty("name", out var nameElement) ? nameElement : default;
            // Raw is the sum of every property value under cost.raw, with non-numbers counting as
            // 0. For example, {"ore":2,"coal":1.5} gives 3.5, and a missing or non-object raw
            // gives 0.0.
            var raw = cost.TryGetProperty("raw", out var rawElement) && rawElement.ValueKind == JsonValueKind.Object
                ? rawElement.EnumerateObject().Sum(part => NumberOf(part.Value))
                : 0.0;
            rows.Add(new CostRow(
                TextOf(item, "item"), TextOf(name, "en"), TextOf(name, "ptBR"),
                TextOf(item, "unit"),
                NumberOf(cost, "op"), NumberOf(cost, "tec"), NumberOf(cost, "mwh"), raw));
        }
        return rows;
    }

    /// <summary>
    /// Returns "" when the element is not an object, the property is missing, or its value is not a
    /// JSON string.
    /// </summary>
    private static string TextOf(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var child)
            && child.ValueKind == JsonValueKind.String ? child.GetString() ?? "" : "";

    /// <summary>
    /// TryGetProperty throws on a non-object element, so this overload relies on callers passing an
    /// object. Here it only receives cost, which is checked first.
    /// </summary>
    private static double NumberOf(JsonElement element, string name)
        => element.TryGetProperty(name, out var child) ? NumberOf(child) : 0.0;

    /// <summary>
    /// Only JSON numbers are read. A numeric string such as "5" or a null becomes 0.0.
    /// </summary>
    private static double NumberOf(JsonElement value)
        => value.ValueKind == JsonValueKind.Number ? value.GetDouble() : 0.0;
}
