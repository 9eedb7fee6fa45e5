/*
 * Declares immutable positional records for a grant request, its result with before and after
 * quantities, a page of grant records, and a maintenance clock status.
 */
using System.Security.Claims;
using AlteTor.Api.Auth;

namespace AlteTor.Api.Admin;

public sealed record GrantRequest(GrantDirection Direction, Guid CompanyId, Guid Container, string Item, long Quanta, GrantReasonCategory Category);

public sealed record GrantResult(GrantDirection Direction, Guid CompanyId, Guid Container, string Place, string Item, long Quanta, long Before, long After, long TransactionId);

/// <summary>
/// NextBefore is nullable, so a page can carry no continuation value.
/// </summary>
public sealed record GrantPage(IReadOnlyList<GrantRecord> Grants, long? NextBefore);

public sealed record MaintenanceClock(long Ut, DateTimeOffset ServerTime, bool Paused, string? Reason, DateTimeOffset? PausedSince, int ConsecutivePauses, DateTimeOffset? ResumedAt);
