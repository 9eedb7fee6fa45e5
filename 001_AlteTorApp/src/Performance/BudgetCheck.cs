using AlteTor.Stage;

namespace AlteTor.App.Performance;

/// <summary>One budget, the number it measured, and why.</summary>
public readonly record struct BudgetCheck(string Name, BudgetOutcome Outcome, string Detail);
