/*
 * Immutable records that describe a production plan: a tree of nodes, plan-wide totals, and
 * bottleneck entries.
 */
using AlteTor.Api.GameData;

namespace AlteTor.Api.Planner;

/// <summary>
/// Inputs holds further PlanNode values, so a plan forms a tree; Recipe, Building and Leaf are
/// nullable.
/// </summary>
public sealed record PlanNode(
    string Item,
    LocalizedName Name,
    bool Tonnes,
    double Quantity,
    string? Recipe,
    string? Building,
    IReadOnlyList<string> Routes,
    int Copies,
    PlanWorkers Workers,
    double PowerMW,
    double EnergyMWh,
    IReadOnlyList<PlanAmount> ByProducts,
    PlanLeaf? Leaf,
    IReadOnlyList<PlanNode> Inputs);

public sealed record PlanBuildingCopies(string Building, int Copies);

/// <summary>
/// Buildings lists building names with copy counts, as PlanBuildingCopies records.
/// </summary>
public sealed record PlanTotals(
    double OperatorHours,
    double TechnicianHours,
    double EnergyMWh,
    IReadOnlyList<PlanAmount> Raw,
    PlanWorkers Workers,
    double PowerMW,
    IReadOnlyList<PlanBuildingCopies> Buildings);

/// <summary>
/// Recipe and Share are nullable, so a bottleneck need not name either.
/// </summary>
public sealed record PlanBottleneck(
    PlanBottleneckKind Kind,
    string Item,
    string? Recipe,
    double? Share,
    IReadOnlyList<PlanEnvironment> Environments);
