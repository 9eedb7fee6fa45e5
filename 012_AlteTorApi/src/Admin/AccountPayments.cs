namespace AlteTor.Api.Admin;

/// <summary>An account, its Stripe customer, its charges and subscriptions, the premium state,
/// the payment grants, refund requests and flags. StripeAvailable says whether Stripe could be
/// reached.</summary>
public sealed record AccountPayments(
    Guid AccountId,
    bool StripeAvailable,
    string? CustomerId,
    IReadOnlyList<StaffCharge> Charges,
    IReadOnlyList<PaymentSubscription> Subscriptions,
    bool PremiumActive,
    DateTimeOffset? PremiumEndsAt,
    IReadOnlyList<PaymentGrant> Grants,
    IReadOnlyList<RefundRequest> RefundRequests,
    IReadOnlyList<AccountFlag> Flags);
