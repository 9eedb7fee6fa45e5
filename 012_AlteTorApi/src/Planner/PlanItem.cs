using AlteTor.Api.GameData;

namespace AlteTor.Api.Planner;

/// <summary>One amount of an item.</summary>
public sealed record PlanAmount(string Item, double Quantity);

/// <summary>The people a node — or the whole plan — asks for, in production and in technology.</summary>
public sealed record PlanWorkers(double Operators, double Technicians);
