/*
 * Reads the branch showcase, the current game data version and a bundle by hash, and posts a
 * production plan request, each through one Wire over the given HttpClient.
 * GetCurrentGameDataAsync answers a Hash, which GetGameDataBundleAsync takes as a path segment to
 * fetch that bundle; the bundle's Catalog stays an untyped JSON document. PlanProductionAsync
 * sends an item, a rate and an optional environment and routes, and answers a tree of PlanNodeDto
 * under Root together with totals, bottlenecks and a money verdict.
 */
namespace AlteTor.Contracts.Api;

/// <summary>The branch showcase, the current game data, its bundles and the production planner, under <c>/v1/gamedata</c>.</summary>
public sealed class GameDataClient(HttpClient http)
{
    private readonly Wire _wire = new(http);

    public bool ReadResponseAsString { get => _wire.AsString; set => _wire.AsString = value; }

    public Task<BranchCardsDto> ListBranchCardsAsync(CancellationToken cancel) =>
        _wire.SendAsync<BranchCardsDto>(HttpMethod.Get, "/v1/gamedata/branches", null, cancel);

    public Task<GameDataVersionDto> GetCurrentGameDataAsync(CancellationToken cancel) =>
        _wire.SendAsync<GameDataVersionDto>(HttpMethod.Get, "/v1/gamedata/current", null, cancel);

    public Task<GameDataBundleContentDto> GetGameDataBundleAsync(string hash, CancellationToken cancel) =>
        _wire.SendAsync<GameDataBundleContentDto>(HttpMethod.Get, $"/v1/gamedata/bundles/{Wire.Segment(hash)}", null, cancel);

    public Task<ProductionPlanDto> PlanProductionAsync(PlanProductionRequestDto body, CancellationToken cancel) =>
        _wire.SendAsync<ProductionPlanDto>(HttpMethod.Post, "/v1/gamedata/plan", body, cancel);
}

/// <summary>
/// None of these enums carries a converter attribute, so their wire spelling comes from the
/// serializer options the Wire uses.
/// </summary>
public enum ItemUnit { Unit, Tonnes }

public enum GameDataSource { Seed, Published, Bootstrap }

public enum PlannerPeriod { Minute, Hour }

public enum PlannerEnvironment { Fertile, Garden, Airless, Icy }

public enum PlanUnit { Item, Tonnes }

public enum PlanLeaf { Source, NoRecipe, Cycle }

public enum PlanBottleneckKind { Energy, Workers, Environment, NoRecipe }

public enum PlanMoneyReason { Total, NoMarkets }

public sealed class BranchCardsDto
{
    public ICollection<BranchCardDto> Branches { get; set; } = [];
}

/// <summary>
/// Name, Stage, Food and Sentence are nullable texts; the lists and Ship start non-null, so an
/// omitted field reads as empty.
/// </summary>
public sealed class BranchCardDto
{
    public string Id { get; set; } = "";
    public LocalizedTextDto? Name { get; set; }
    public LocalizedTextDto? Stage { get; set; }
    public LocalizedTextDto? Food { get; set; }
    public LocalizedTextDto? Sentence { get; set; }
    public ICollection<BranchBuildingDto> Buildings { get; set; } = [];
    public BranchShipDto Ship { get; set; } = new();
    public ICollection<BranchStockDto> StarterStock { get; set; } = [];
}

public sealed class BranchBuildingDto
{
    public string Id { get; set; } = "";
    public LocalizedTextDto Name { get; set; } = new();
    public int Count { get; set; }
}

public sealed class BranchShipDto
{
    public string Id { get; set; } = "";
    public LocalizedTextDto Name { get; set; } = new();
}

public sealed class BranchStockDto
{
    public string Item { get; set; } = "";
    public LocalizedTextDto Name { get; set; } = new();
    public double Quantity { get; set; }
    public ItemUnit Unit { get; set; }
}

/// <summary>
/// ActivatedUt is nullable and null when the answer omits it; Hash is the value
/// GetGameDataBundleAsync takes.
/// </summary>
public sealed class GameDataVersionDto
{
    public string Hash { get; set; } = "";
    public GameDataSource Source { get; set; }
    public long? ActivatedUt { get; set; }
}

public sealed class GameDataBundleContentDto
{
    public string Hash { get; set; } = "";

    /// <summary>The catalog document as it was sent; it reads as a <see cref="System.Text.Json.JsonElement"/>.</summary>
    public object? Catalog { get; set; }
}

/// <summary>One plan to solve: an item at a rate, under an environment, with routes already chosen.</summary>
public sealed record PlanProductionRequestDto(
    string Item,
    double Qty,
    PlannerPeriod Per,
    PlannerEnvironment? Environment,
    IReadOnlyDictionary<string, string>? Routes);

/// <summary>
/// Rate and Environment come back alongside the plan, so a caller can match an answer to the
/// request it sent.
/// </summary>
public sealed class ProductionPlanDto
{
    public string DataVersion { get; set; } = "";
    public string Item { get; set; } = "";
    public PlanRateDto Rate { get; set; } = new();
    public PlannerEnvironment? Environment { get; set; }
    public PlanNodeDto Root { get; set; } = new();
    public PlanTotalsDto Totals { get; set; } = new();
    public ICollection<PlanBottleneckDto> Bottlenecks { get; set; } = [];
    public PlanMoneyDto Money { get; set; } = new();
}

public sealed class PlanRateDto
{
    public double Qty { get; set; }
    public PlannerPeriod Per { get; set; }
}

/// <summary>
/// Inputs holds further PlanNodeDto, so the plan is a tree that starts at ProductionPlanDto.Root;
/// code that walks it must recurse or keep a stack, and an omitted inputs field reads as an empty
/// list, not null.
/// </summary>
public sealed class PlanNodeDto
{
    public string Item { get; set; } = "";
    public LocalizedTextDto Name { get; set; } = new();
    public PlanUnit Unit { get; set; }
    public double Quantity { get; set; }
    public string? Recipe { get; set; }
    public string? Building { get; set; }
    public ICollection<string> Routes { get; set; } = [];
    public int Copies { get; set; }
    public PlanWorkersDto Workers { get; set; } = new();
    public double PowerMW { get; set; }
    public double EnergyMWh { get; set; }
    public ICollection<PlanAmountDto> ByProducts { get; set; } = [];
    public PlanLeaf? Leaf { get; set; }
    public ICollection<PlanNodeDto> Inputs { get; set; } = [];
}

public sealed class PlanAmountDto
{
    public string Item { get; set; } = "";
    public double Quantity { get; set; }
}

public sealed class PlanWorkersDto
{
    public double Op { get; set; }
    public double Tec { get; set; }
}

public sealed class PlanTotalsDto
{
    public PlanCostDto Cost { get; set; } = new();
    public PlanWorkersDto Workers { get; set; } = new();
    public double PowerMW { get; set; }
    public ICollection<PlanBuildingCopiesDto> Buildings { get; set; } = [];
}

/// <summary>
/// Raw starts as an empty dictionary, so an omitted raw field reads as no entries; its keys are
/// strings from the answer.
/// </summary>
public sealed class PlanCostDto
{
    public double Op { get; set; }
    public double Tec { get; set; }
    public double Mwh { get; set; }
    public IDictionary<string, double> Raw { get; set; } = new Dictionary<string, double>();
}

public sealed class PlanBuildingCopiesDto
{
    public string Building { get; set; } = "";
    public int Copies { get; set; }
}

/// <summary>
/// Only Kind and Item are non-null; Recipe, Share and Environments stay null when the answer omits
/// them, so a renderer checks each one for every kind.
/// </summary>
public sealed class PlanBottleneckDto
{
    public PlanBottleneckKind Kind { get; set; }
    public string Item { get; set; } = "";
    public string? Recipe { get; set; }
    public double? Share { get; set; }
    public ICollection<string>? Environments { get; set; }
}

/// <summary>
/// Reason is non-null and reads as Total, the first member, when the answer omits it.
/// </summary>
public sealed class PlanMoneyDto
{
    public PlanMoneyReason Reason { get; set; }
}
