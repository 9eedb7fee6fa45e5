namespace AlteTor.Api.Admin;

/// <summary>
/// One attempt to prove the store. A clean run, an unclean one, and an
/// attempt that found nothing to walk are different statements and stay
/// different here — a run counts what existed, so the empty store is
/// told apart from silence.
/// </summary>
public sealed record LedgerCheckRun(
    long? Id,
    LedgerCheckKind Kind,
    DateTimeOffset CheckedAt,
    long Ut,
    long Transactions,
    long Accounts,
    long FindingCount,
    IReadOnlyList<LedgerCheckFinding> Findings,
    LedgerCheckScope Scope)
{
    /// <summary>
    /// Whether this run found nothing wrong.
    /// </summary>
    public bool Closes => FindingCount == 0;
}
