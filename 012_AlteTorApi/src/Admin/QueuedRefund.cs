namespace AlteTor.Api.Admin;

/// <summary>A refund request waiting for an operator, with the account's payments, its other
/// requests and its flags.</summary>
public sealed record QueuedRefund(
    RefundRequest Request,
    IReadOnlyList<PaymentGrant> Payments,
    IReadOnlyList<RefundRequest> Requests,
    IReadOnlyList<AccountFlag> Flags);
