/*
 * Builds a production-plan request from a PlanRequest, sends it through the ApiCaller to a
 * GameDataClient built on the supplied HttpClient, and maps the returned DTO tree back into
 * planner records. Two reported problems become PlanAnswer failures: a 404 with error
 * "itemNotFound" and a 400 with error "invalidQuantity". Any other ApiRequestException is rethrown
 * as GameDataUnavailableException. Enum values are translated in both directions, and values with
 * no match fall back to a default, to Unknown or to null. The only state is the two readonly
 * fields set in the constructor.
 */
using AlteTor.Api.GameData;
using AlteTor.Contracts.Api;

namespace AlteTor.Api.Planner;

/// <summary>Planner gateway backed by the game-data HTTP client.</summary>
public sealed class HttpPlannerGateway : IPlannerGateway
{
    /// <summary>
    /// HTTP status codes that PlanAsync's catch block compares against the problem's Status.
    /// </summary>
    private const int NotFound = 404, BadRequest = 400;

    private readonly GameDataClient _client;
    /// <summary>
    /// Runs every client call in PlanAsync. It is handed a delegate that takes a token, not a task
    /// that has already started.
    /// </summary>
    private readonly ApiCaller _caller;

    public HttpPlannerGateway(HttpClient anonymous, ApiCaller caller)
    {
        // Both arguments are checked before the client is built, so a null dependency fails at
        // construction rather than on the first plan.
        ArgumentNullException.ThrowIfNull(anonymous);
        ArgumentNullException.ThrowIfNull(caller);
        _client = new GameDataClient(anonymous) { ReadResponseAsString = true };
        _caller = caller;
    }

    /// <inheritdoc />
    public async Task<PlanAnswer> PlanAsync(PlanRequest request, CancellationToken cancel)
    {
        // Any Per other than Minute is sent as Hour. ToDto maps the environment, and unlisted
        // values become Icy. A Routes dictionary with Count 0 is sent as null, so an empty
        // dictionary and a missing one reach the service the same way.
        var body = new PlanProductionRequestDto(
            request.Item, request.Qty, request.Per == PlanPeriod.Minute ? PlannerPeriod.Minute : PlannerPeriod.Hour,
            request.Environment is { } environment ? ToDto(environment) : null,
            request.Routes is { Count: > 0 } ? request.Routes : null);
        try
        {
            // The lambda uses the token the caller passes in, not cancel directly.
            var plan = await _caller.CallAsync(token => _client.PlanProductionAsync(body, token), cancel).ConfigureAwait(false);
            return new PlanAnswer(Plan(plan));
        }
        catch (ApiRequestException error)
        {
            // Problem can be null. In that case both tests below fail, and the error is wrapped
            // and rethrown.
            ApiProblem? problem = error.Problem;
            // Status and error code must both match, compared ordinally. For example, a 404 whose
            // error is "unknown" falls through to GameDataUnavailableException, which keeps the
            // original as its inner exception.
            return problem?.Status is NotFound && string.Equals(problem.Error, "itemNotFound", StringComparison.Ordinal)
                ? new PlanAnswer(null, PlanFailure.ItemNotFound)
                : problem?.Status is BadRequest && string.Equals(problem.Error, "invalidQuantity", StringComparison.Ordinal)
                    ? new PlanAnswer(null, PlanFailure.InvalidQuantity)
                    : throw new GameDataUnavailableException("planning failed", error);
        }
    }

    /// <summary>
    /// Periods other than Minute read back as Hour, unlisted bottleneck kinds as Unknown, and any
    /// money reason but Total as NoMarkets. Bottleneck environment names FromName does not
    /// recognise are dropped.
    /// </summary>
    private static ProductionPlan Plan(ProductionPlanDto plan) =>
        new(
            plan.DataVersion,
            plan.Item,
            plan.Rate.Qty,
            plan.Rate.Per == PlannerPeriod.Minute ? PlanPeriod.Minute : PlanPeriod.Hour,
            plan.Environment is { } environment ? FromDto(environment) : null,
            Node(plan.Root),
            new PlanTotals(
                plan.Totals.Cost.Op,
                plan.Totals.Cost.Tec,
                plan.Totals.Cost.Mwh,
                [.. plan.Totals.Cost.Raw.Select(raw => new PlanAmount(raw.Key, raw.Value))],
                Workers(plan.Totals.Workers),
                plan.Totals.PowerMW,
                [.. plan.Totals.Buildings.Select(copies => new PlanBuildingCopies(copies.Building, copies.Copies))]),
            [.. plan.Bottlenecks.Select(bottleneck => new PlanBottleneck(
                bottleneck.Kind switch
                {
                    global::AlteTor.Contracts.Api.PlanBottleneckKind.Energy => PlanBottleneckKind.Energy,
                    global::AlteTor.Contracts.Api.PlanBottleneckKind.Workers => PlanBottleneckKind.Workers,
                    global::AlteTor.Contracts.Api.PlanBottleneckKind.Environment => PlanBottleneckKind.Environment,
                    global::AlteTor.Contracts.Api.PlanBottleneckKind.NoRecipe => PlanBottleneckKind.NoRecipe,
                    _ => PlanBottleneckKind.Unknown
                },
                bottleneck.Item,
                bottleneck.Recipe,
                bottleneck.Share,
                [.. (bottleneck.Environments ?? []).Select(FromName).OfType<PlanEnvironment>()]))],
            plan.Money.Reason == global::AlteTor.Contracts.Api.PlanMoneyReason.Total ? PlanMoney.Total : PlanMoney.NoMarkets);

    /// <summary>
    /// Recurses once per input, so the call depth equals the depth of the recipe tree. Any unit
    /// other than Item counts in tonnes, and a null leaf stays null.
    /// </summary>
    private static PlanNode Node(PlanNodeDto node) =>
        new(
            node.Item,
            new LocalizedName(node.Name.En, node.Name.PtBR),
            Tonnes: node.Unit != PlanUnit.Item,
            node.Quantity,
            node.Recipe,
            node.Building,
            [.. node.Routes],
            node.Copies,
            Workers(node.Workers),
            node.PowerMW,
            node.EnergyMWh,
            [.. node.ByProducts.Select(amount => new PlanAmount(amount.Item, amount.Quantity))],
            node.Leaf switch
            {
                null => null,
                global::AlteTor.Contracts.Api.PlanLeaf.Source => PlanLeaf.Source,
                global::AlteTor.Contracts.Api.PlanLeaf.NoRecipe => PlanLeaf.NoRecipe,
                global::AlteTor.Contracts.Api.PlanLeaf.Cycle => PlanLeaf.Cycle,
                _ => PlanLeaf.Unknown
            },
            [.. node.Inputs.Select(Node)]);

    /// <summary>
    /// Op maps to Operators and Tec to Technicians. Both node and total worker counts use this
    /// mapping.
    /// </summary>
    private static PlanWorkers Workers(PlanWorkersDto workers) =>
        new(workers.Op, workers.Tec);

    /// <summary>
    /// Every value besides Fertile, Garden and Airless maps to Icy, including an undefined cast
    /// value.
    /// </summary>
    private static PlannerEnvironment ToDto(PlanEnvironment environment) => environment switch
    {
        PlanEnvironment.Fertile => PlannerEnvironment.Fertile,
        PlanEnvironment.Garden => PlannerEnvironment.Garden,
        PlanEnvironment.Airless => PlannerEnvironment.Airless,
        _ => PlannerEnvironment.Icy
    };

    /// <summary>
    /// Unlike ToDto, an unlisted value yields null here, so the plan then reports no environment.
    /// </summary>
    private static PlanEnvironment? FromDto(PlannerEnvironment environment) => environment switch
    {
        PlannerEnvironment.Fertile => PlanEnvironment.Fertile,
        PlannerEnvironment.Garden => PlanEnvironment.Garden,
        PlannerEnvironment.Airless => PlanEnvironment.Airless,
        PlannerEnvironment.Icy => PlanEnvironment.Icy,
        _ => null
    };

    /// <summary>
    /// The match is exact and case-sensitive, so "Icy" returns null, and the OfType filter in Plan
    /// drops it from the bottleneck's list.
    /// </summary>
    private static PlanEnvironment? FromName(string environment) => environment switch
    {
        "fertile" => PlanEnvironment.Fertile,
        "garden" => PlanEnvironment.Garden,
        "airless" => PlanEnvironment.Airless,
        "icy" => PlanEnvironment.Icy,
        _ => null
    };
}
