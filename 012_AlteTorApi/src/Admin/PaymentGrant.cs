/*
 * Immutable grant record with source, day count, validity window, status and nullable amount,
 * currency and end time.
 */
namespace AlteTor.Api.Admin;

public sealed record PaymentGrant(
    Guid GrantId,
    string Source,
    int Days,
    DateTimeOffset StartsAt,
    DateTimeOffset EndsAt,
    string Status,
    int? Amount,
    string? Currency,
    DateTimeOffset? EndedAt);
