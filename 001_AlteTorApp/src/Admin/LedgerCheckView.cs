using AlteTor.Api.Admin;
using AlteTor.Core;

namespace AlteTor.App.Admin;

/// <summary>What the ledger-check screen shows: the runs loaded so far and the actions in flight.</summary>
public sealed record LedgerCheckView(
    AdminLoad Load,
    IReadOnlyList<LedgerCheckRun> Runs,
    bool HasMore,
    bool LoadingMore,
    bool WithOnDemand,
    bool Running,
    LedgerCheckRun? LastRun,
    LedgerCheckRun? Scheduled,
    AppError? Error)
{
    /// <summary>
    /// This is the shared starting state: nothing loaded, no runs and no flags. Clear returns to
    /// it, which also unticks the on-demand checkbox.
    /// </summary>
    public static LedgerCheckView Idle { get; } =
        new(AdminLoad.Idle, [], false, false, false, false, null, null, null);
}
