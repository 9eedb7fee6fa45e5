using AlteTor.Contracts.Api;

namespace AlteTor.Api.Premium;

/// <summary>A user's Premium state: plan, end and freeze dates, renewal,
/// regional prices, the limits of each plan and the grant history.</summary>
public sealed record PremiumStatus(
    PremiumPlan Plan,
    DateTimeOffset? EndsAt,
    DateTimeOffset? FrozenAt,
    PremiumRenewal? Renewal,
    PremiumPriceRegion Region,
    IReadOnlyList<PremiumPrice> Prices,
    IReadOnlyList<PlanLimit> Limits,
    IReadOnlyList<PremiumGrantLine> Grants,
    bool PaymentsAvailable,
    bool RefundsKnown);

/// <summary>One grant block with its payment amount and refund, if any.</summary>
public sealed record PremiumGrantLine(
    Guid Id,
    PremiumGrantSource Source,
    int Days,
    DateTimeOffset StartsAt,
    DateTimeOffset EndsAt,
    PremiumGrantStatus Status,
    DateTimeOffset CreatedAt,
    int? Amount,
    string? Currency,
    GrantRefund? Refund);
