namespace AlteTor.Api.Admin;

/// <summary>
/// The office's handling of refunds and of Stripe itself.
/// </summary>
public interface IAdminPaymentsGateway
{
    /// <summary>
    /// Everything one account has bought and every refund outcome affecting it, read-only.
    /// </summary>
    Task<AccountPayments> AccountAsync(Guid accountId, CancellationToken cancel);

    /// <summary>
    /// The refund requests on the queue; ApproveAsync and RefuseAsync act on their ids.
    /// </summary>
    Task<IReadOnlyList<QueuedRefund>> RefundQueueAsync(CancellationToken cancel);

    /// <summary>
    /// Approving takes no reason, while refusing and a direct refund both require one.
    /// </summary>
    Task<RefundRequest> ApproveAsync(Guid requestId, CancellationToken cancel);

    Task<RefundRequest> RefuseAsync(Guid requestId, AdminReason reason, CancellationToken cancel);

    /// <summary>
    /// Refund, with the reason required rather than optional.
    /// </summary>
    Task<StaffRefunded> RefundAsync(string chargeId, AdminReason reason, CancellationToken cancel);

    /// <summary>Only failing deliveries.</summary>
    Task<IReadOnlyList<StripeEventRecord>> FailingEventsAsync(CancellationToken cancel);

    /// <summary>
    /// Takes the Stripe event id, as listed by FailingEventsAsync.
    /// </summary>
    Task RetryAsync(string eventId, CancellationToken cancel);

    Task<PaymentsReconciliation> ReconciliationAsync(CancellationToken cancel);
}
