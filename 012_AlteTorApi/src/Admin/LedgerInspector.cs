using System.Text.Json;

namespace AlteTor.Api.Admin;

/// <summary>A ledger account: the owner, the asset, and the (kind, container) tag.</summary>
public sealed record LedgerAccount(string Owner, string Asset, Guid? Container, string Kind);

/// <summary>One material line of a transaction.</summary>
public sealed record LedgerLine(int LineNo, LedgerAccount Account, long Quanta);

/// <summary>A ledger transaction.</summary>
public sealed record LedgerTransaction(
    long Id,
    string Kind,
    long Ut,
    DateTimeOffset At,
    string Actor,
    string? Cause,
    IReadOnlyList<long> Parents,
    string Metadata,
    IReadOnlyList<LedgerLine> Lines);

/// <summary>One page of transactions. NextBefore is the cursor for the next
/// page; null when there is none.</summary>
public sealed record LedgerPage(IReadOnlyList<LedgerTransaction> Transactions, long? NextBefore);

/// <summary>The from/to balances for one asset.</summary>
public sealed record LedgerPair(string Asset, IReadOnlyList<int> From, IReadOnlyList<int> To);
