namespace AlteTor.Api.Planner;

/// <summary>One solved plan: the item at its rate, under its environment, the recipe tree that makes it,
/// and what the whole asks for.</summary>
public sealed record ProductionPlan(
    string DataVersion,
    string Item,
    double Qty,
    PlanPeriod Per,
    PlanEnvironment? Environment,
    PlanNode Root,
    PlanTotals Totals,
    IReadOnlyList<PlanBottleneck> Bottlenecks,
    PlanMoney Money);

/// <summary>Why the planner said no: an item it does not know, or a form that does not add up.</summary>
public sealed record PlanRefusal(PlanRefusalKind Kind);

/// <summary>The planner's one call answered: a plan, or a refusal.</summary>
public sealed record PlanAnswer(ProductionPlan? Plan, PlanRefusal? Refusal = null);

/// <summary>The refusals the planner answers with.</summary>
public static class PlanFailure
{
    public static PlanRefusal ItemNotFound { get; } = new(PlanRefusalKind.NotFound);

    public static PlanRefusal InvalidQuantity { get; } = new(PlanRefusalKind.Invalid);
}
