using AlteTor.Contracts;

namespace AlteTor.Api.Admin;

/// <summary>
/// Action-shaped record of one grant or revoke. Synthesized from a
/// transaction, not from an audit row — per §11, grants leave their
/// audit on the transaction and revokes on the reversal, so history is
/// sourced from the money side and cannot drift from the books.
/// </summary>
public sealed record GrantRecord(
    long TransactionId,
    long Ut,
    DateTimeOffset At,
    GrantDirection Direction,
    Guid CompanyId,
    Guid Container,
    string Item,
    long Quanta,
    string? StaffAccountId,
    GrantReasonCategory? Category,
    string CommandId);
