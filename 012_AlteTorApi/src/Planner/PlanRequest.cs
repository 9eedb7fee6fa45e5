namespace AlteTor.Api.Planner;

/// <summary>
/// One production plan to solve — an item, a rate, optionally the environment it must be made under
/// and the routes already chosen between recipes.
/// </summary>
public sealed record PlanRequest(
    string Item,
    double Qty,
    PlanPeriod Per,
    PlanEnvironment? Environment,
    IReadOnlyDictionary<string, string>? Routes);
