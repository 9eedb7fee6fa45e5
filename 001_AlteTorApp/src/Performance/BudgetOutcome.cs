namespace AlteTor.App.Performance;

/// <summary>
/// What a probe found, without saying what should be done: within its budget, over it, or only
/// measured where no budget applies.
/// </summary>
public enum BudgetOutcome { Pass, Fail, Measured }
