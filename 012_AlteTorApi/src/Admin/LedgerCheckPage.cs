namespace AlteTor.Api.Admin;

/// <summary>One page of runs; NextBefore is the cursor that continues it.</summary>
public sealed record LedgerCheckPage(IReadOnlyList<LedgerCheckRun> Runs, long? NextBefore);
