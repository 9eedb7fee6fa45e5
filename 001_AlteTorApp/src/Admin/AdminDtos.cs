namespace AlteTor.App.Admin;

/// <summary>How a run's volume is measured.</summary>
public enum GrantMeasure
{
    /// <summary>Measured in tonnes.</summary>
    Tonnes,

    /// <summary>Measured in units.</summary>
    Units,
}

/// <summary>Which page of the payments console is open.</summary>
public enum PaymentsTab
{
    /// <summary>Payments awaiting a decision.</summary>
    Queue,

    /// <summary>Looking one participant's account up.</summary>
    Account,

    /// <summary>Recent transaction events.</summary>
    Events,

    /// <summary>Transactions whose two sources disagree.</summary>
    Reconciliation,
}

/// <summary>
/// Which field an operator's ledger lookup is by.
/// </summary>
public enum LedgerField
{
    /// <summary>An owner UUID — every container they own.</summary>
    Owner,

    /// <summary>A container UUID — one ledger, read in full.</summary>
    Container,

    /// <summary>From.</summary>
    From,

    /// <summary>To.</summary>
    To,

    /// <summary>A transaction UUID — its reversal lineage.</summary>
    Window,

    /// <summary>A transaction UUID — the transaction it reverses.</summary>
    Parent,
}

/// <summary>
/// Whether an operator's data is here, still coming, or not going to come.
/// </summary>
public enum AdminLoad
{
    /// <summary>Nothing has been asked for yet.</summary>
    Idle,

    /// <summary>A request is under way and nothing is on screen for it.</summary>
    Loading,

    /// <summary>The data is here.</summary>
    Ready,

    /// <summary>The data shown was loaded earlier; the last reload of it failed.</summary>
    Stale,

    /// <summary>The request did not produce data.</summary>
    Failed,
}
