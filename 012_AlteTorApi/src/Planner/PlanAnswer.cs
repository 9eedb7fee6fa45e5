/*
 * Declares the planner's enums: refusal kinds, periods, environments, bottlenecks, leaf kinds and
 * money states.
 */
namespace AlteTor.Api.Planner;

public enum PlanRefusalKind { NotFound, Invalid }

/// <summary>
/// Hour is value zero, so it is the default.
/// </summary>
public enum PlanPeriod { Hour, Day, Minute }

public enum PlanEnvironment { Fertile, Garden, Airless, Icy }

/// <summary>What sets the pace of a planned facility.</summary>
public enum PlanBottleneckKind { Energy, Workers, Environment, NoRecipe, Unknown }

public enum PlanLeaf { Source, NoRecipe, Cycle, Unknown }

public enum PlanMoney { NoMarkets, Unknown, Total }
