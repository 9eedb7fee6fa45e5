/*
 * Immutable records for the parts of a Premium status mapped from API DTOs: renewal terms, a
 * regional price, one plan limit's counts and a grant's refund.
 */
using AlteTor.Contracts.Api;

namespace AlteTor.Api.Premium;

public sealed record PremiumRenewal(
    bool Renews,
    DateTimeOffset? NextChargeAt,
    int Days);

public sealed record PremiumPrice(
    int Days,
    string Currency,
    PremiumPaymentMethod Method,
    int Amount);

public sealed record PlanLimit(
    PlanLimited Limited,
    int? Free,
    int? Premium,
    int? Used);

public sealed record GrantRefund(
    string ChargeId,
    DateTimeOffset RefundableUntil,
    bool InReview);
