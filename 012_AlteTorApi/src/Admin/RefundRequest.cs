/*
 * Immutable refund request that ties an account, a grant and a charge together, with a status and
 * a nullable decision time and reason.
 */
namespace AlteTor.Api.Admin;

public sealed record RefundRequest(
    Guid RequestId,
    Guid AccountId,
    Guid GrantId,
    string ChargeId,
    DateTimeOffset RequestedAt,
    RefundRequestStatus Status,
    DateTimeOffset? DecidedAt,
    string? Reason);
