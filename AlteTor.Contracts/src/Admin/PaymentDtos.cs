/*
 * Shapes of the admin payment views: one account's payments, the refund queue, a staff refund
 * result, Stripe events and daily reconciliation. An account view gathers charges, subscriptions,
 * premium state, grants, refund requests and flags; a queue item repeats the request beside the
 * account's payments, its requests and its flags; reconciliation pairs a report with unapplied
 * payments and a count of failing events.
 */
namespace AlteTor.Contracts.Admin;

public enum PaymentSubscriptionDtoStatus { Active, Ended }

public enum StaffChargeDtoRefund { None, Within7Days, OwnerOnly }

/// <summary>
/// Grant sources list two charge methods plus Staff, so a grant need not come from a charge.
/// </summary>
public enum PaymentGrantDtoSource { PixCharge, CardCharge, Staff }

public enum PaymentGrantDtoStatus { Scheduled, Active, Used, Refunded, Revoked }

public enum RefundRequestDtoStatus { Pending, Approved, Refused }

public enum AccountFlagDtoKind { Chargeback, RefundAbuse, Fraud }

public enum BillingDifferenceDtoKind { MissingCharge, MissingGrant, AmountMismatch }

public enum UnappliedPaymentDtoKind { Charge, Refund }

/// <summary>The one status the event list filters by.</summary>
public enum Failing { Failing }

public sealed class AccountPaymentsDto
{
    public Guid AccountId { get; set; }
    /// <summary>
    /// Charges is nullable, unlike the other lists here, so it can be absent rather than empty;
    /// CustomerId is nullable too.
    /// </summary>
    public bool StripeAvailable { get; set; }
    public string? CustomerId { get; set; }
    public ICollection<StaffChargeDto>? Charges { get; set; }
    public ICollection<PaymentSubscriptionDto> Subscriptions { get; set; } = [];
    public AccountPremiumDto Premium { get; set; } = new();
    public ICollection<PaymentGrantDto> Grants { get; set; } = [];
    public ICollection<RefundRequestDto> RefundRequests { get; set; } = [];
    public ICollection<AccountFlagDto> Flags { get; set; } = [];
}

public sealed class PaymentSubscriptionDto
{
    public string SubscriptionId { get; set; } = "";
    public int Days { get; set; }
    public bool Renews { get; set; }
    public PaymentSubscriptionDtoStatus Status { get; set; }
    public DateTimeOffset? PeriodEnd { get; set; }
}

public sealed class AccountPremiumDto
{
    public bool Active { get; set; }
    public DateTimeOffset? EndsAt { get; set; }
}

public sealed class StaffChargeDto
{
    public string ChargeId { get; set; } = "";
    /// <summary>
    /// Amount is an int beside a Currency string; the type does not state the amount's scale.
    /// </summary>
    public int Amount { get; set; }
    public string Currency { get; set; } = "";
    public DateTimeOffset ChargedAt { get; set; }
    public bool Paid { get; set; }
    public bool Refunded { get; set; }
    /// <summary>
    /// GrantId is nullable: a charge can have no grant.
    /// </summary>
    public Guid? GrantId { get; set; }
    public StaffChargeDtoRefund Refund { get; set; }
}

public sealed class PaymentGrantDto
{
    public Guid GrantId { get; set; }
    public PaymentGrantDtoSource Source { get; set; }
    public int Days { get; set; }
    public DateTimeOffset StartsAt { get; set; }
    public DateTimeOffset EndsAt { get; set; }
    public PaymentGrantDtoStatus Status { get; set; }
    /// <summary>
    /// Amount and Currency are nullable, so a grant can carry no price.
    /// </summary>
    public int? Amount { get; set; }
    public string? Currency { get; set; }
    public DateTimeOffset? EndedAt { get; set; }
}

public sealed class RefundRequestDto
{
    public Guid RequestId { get; set; }
    public Guid AccountId { get; set; }
    public Guid GrantId { get; set; }
    public string ChargeId { get; set; } = "";
    public DateTimeOffset RequestedAt { get; set; }
    public RefundRequestDtoStatus Status { get; set; }
    public DateTimeOffset? DecidedAt { get; set; }
    /// <summary>
    /// DecidedAt and Reason are nullable, so a request can carry neither.
    /// </summary>
    public string? Reason { get; set; }
}

public sealed class AccountFlagDto
{
    public AccountFlagDtoKind Kind { get; set; }
    public string Reference { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; }
}

public sealed class RefundQueueDto
{
    public ICollection<RefundQueueItemDto> Requests { get; set; } = [];
}

public sealed class RefundQueueItemDto
{
    public RefundRequestDto Request { get; set; } = new();
    public ICollection<PaymentGrantDto> Payments { get; set; } = [];
    public ICollection<RefundRequestDto> Requests { get; set; } = [];
    public ICollection<AccountFlagDto> Flags { get; set; } = [];
}

public sealed class StaffRefundedDto
{
    public string ChargeId { get; set; } = "";
    public Guid AccountId { get; set; }
    public long RemovedMs { get; set; }
    /// <summary>
    /// PremiumEndsAt is nullable, so the result can carry no end time.
    /// </summary>
    public DateTimeOffset? PremiumEndsAt { get; set; }
    public bool Late { get; set; }
}

public sealed class StripeEventsDto
{
    public ICollection<StripeEventDto> Events { get; set; } = [];
}

public sealed class StripeEventDto
{
    public string EventId { get; set; } = "";
    public string Type { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; }
    /// <summary>
    /// ProcessedAt and Error are nullable, so an event can carry neither a processing time nor an
    /// error.
    /// </summary>
    public DateTimeOffset? ProcessedAt { get; set; }
    public string? Error { get; set; }
    public int Attempts { get; set; }
}

public sealed class ReconciliationDto
{
    /// <summary>
    /// Report is nullable, so the view can come back with no report while still listing unapplied
    /// payments and the failing count.
    /// </summary>
    public ReconciliationReportDto? Report { get; set; }
    public ICollection<UnappliedPaymentDto> Unapplied { get; set; } = [];
    public int FailingEvents { get; set; }
}

public sealed class ReconciliationReportDto
{
    /// <summary>
    /// Day is a string, not a date type, so its format is whatever the server writes.
    /// </summary>
    public string Day { get; set; } = "";
    public DateTimeOffset? CheckedAt { get; set; }
    public ICollection<BillingDifferenceDto> Differences { get; set; } = [];
}

public sealed class BillingDifferenceDto
{
    public BillingDifferenceDtoKind Kind { get; set; }
    public string StripeId { get; set; } = "";
}

public sealed class UnappliedPaymentDto
{
    public UnappliedPaymentDtoKind Kind { get; set; }
    public string StripeId { get; set; } = "";
    public string Day { get; set; } = "";
}
