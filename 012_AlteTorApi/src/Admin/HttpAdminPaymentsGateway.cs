/*
 * Adapts the admin payments endpoints of a generated HTTP client into the domain records returned
 * through IAdminPaymentsGateway. Each public method sends its request through the shared ApiCaller
 * by passing a lambda that receives a token, then maps the returned DTO into domain types. Static
 * helpers at the bottom convert charges, grants, refund requests and flags, and Wire turns
 * contract enum values into strings. The client is built once in the constructor on the pipeline's
 * authenticated transport, so every call shares it. Guid identifiers are sent in "D" form
 * (hyphenated, no braces).
 */
using AlteTor.Contracts.Admin;

namespace AlteTor.Api.Admin;
public sealed class HttpAdminPaymentsGateway : IAdminPaymentsGateway
{
    /// <summary>
    /// Created over pipeline.Authenticated, so every admin request goes through that handler; it is
    /// assigned only in the constructor.
    /// </summary>
    private readonly AlteTor.Contracts.Admin.AdminClient _client;
    private readonly ApiCaller _caller;

    public HttpAdminPaymentsGateway(ApiPipeline pipeline, ApiCaller caller)
    {
        // Both arguments are checked before the client is built, so a null pipeline fails with
        // ArgumentNullException rather than on reading Authenticated.
        System.ArgumentNullException.ThrowIfNull(pipeline);
        System.ArgumentNullException.ThrowIfNull(caller);
        _client = new AlteTor.Contracts.Admin.AdminClient(pipeline.Authenticated) { ReadResponseAsString = true };
        _caller = caller;
    }

    public async System.Threading.Tasks.Task<AccountPayments> AccountAsync(
        System.Guid accountId, System.Threading.CancellationToken cancel)
    {
        // The lambda uses the token handed to it by CallAsync rather than capturing cancel, so
        // ApiCaller controls which token reaches the HTTP call.
        AlteTor.Contracts.Admin.AccountPaymentsDto sheet = await _caller
            .CallAsync(token => _client.AdminPaymentsAccountAsync(accountId.ToString("D"), token), cancel)
            .ConfigureAwait(false);
        // Charges is the only collection tested for null, and a null Charges stays null in
        // AccountPayments; the other lists are mapped straight from the sheet. A subscription's
        // status becomes a bool that is true only for Active.
        return new AccountPayments(sheet.AccountId, sheet.StripeAvailable, sheet.CustomerId,
            sheet.Charges == null ? null : new System.Collections.Generic.List<StaffCharge>(System.Linq.Enumerable
                .Select(sheet.Charges, ToCharge)),
            new System.Collections.Generic.List<PaymentSubscription>(System.Linq.Enumerable.Select(sheet.Subscriptions,
                one => new PaymentSubscription(one.SubscriptionId, one.Days, one.Renews,
                    one.Status == PaymentSubscriptionDtoStatus.Active, one.PeriodEnd))),
            sheet.Premium.Active, sheet.Premium.EndsAt,
            new System.Collections.Generic.List<PaymentGrant>(System.Linq.Enumerable.Select(sheet.Grants, ToGrant)),
            new System.Collections.Generic.List<RefundRequest>(System.Linq.Enumerable.Select(sheet.RefundRequests,
                ToRequest)),
            new System.Collections.Generic.List<AccountFlag>(System.Linq.Enumerable.Select(sheet.Flags, ToFlag)));
    }

    public async System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<QueuedRefund>> RefundQueueAsync(
        System.Threading.CancellationToken cancel)
    {
        RefundQueueDto queue = await _caller
            .CallAsync(token => _client.AdminPaymentsRefundRequestsAsync(token), cancel).ConfigureAwait(false);
        // Each queue item becomes a QueuedRefund holding its own request plus the item's payments,
        // other requests and flags, converted with the same helpers that AccountAsync uses.
        return new System.Collections.Generic.List<QueuedRefund>(System.Linq.Enumerable.Select(queue.Requests,
            item =>
            {
                RefundRequest request = ToRequest(item.Request);
                var payments = new System.Collections.Generic.List<PaymentGrant>(
                    System.Linq.Enumerable.Select(item.Payments, ToGrant));
                var siblings = new System.Collections.Generic.List<RefundRequest>(
                    System.Linq.Enumerable.Select(item.Requests, ToRequest));
                var flags = new System.Collections.Generic.List<AccountFlag>(
                    System.Linq.Enumerable.Select(item.Flags, ToFlag));
                return new QueuedRefund(request, payments, siblings, flags);
            }));
    }

    public async System.Threading.Tasks.Task<RefundRequest> ApproveAsync(
        System.Guid requestId, System.Threading.CancellationToken cancel)
    {
        // Only the id goes to the server, and the returned request is mapped with ToRequest, so
        // the caller sees the status the server recorded.
        AlteTor.Contracts.Admin.RefundRequestDto request = await _caller
            .CallAsync(token => _client.AdminPaymentsApproveAsync(requestId.ToString("D"), token), cancel)
            .ConfigureAwait(false);
        return ToRequest(request);
    }

    public async System.Threading.Tasks.Task<RefundRequest> RefuseAsync(
        System.Guid requestId, AdminReason reason, System.Threading.CancellationToken cancel)
    {
        // AdminReason is copied field by field into the request body, so its reason, case
        // reference and two-factor code travel with the refusal.
        System.ArgumentNullException.ThrowIfNull(reason);
        AlteTor.Contracts.Admin.RefuseRefundRequestDto body = new()
        {
            Reason = reason.Reason,
            CaseRef = reason.CaseRef,
            TwoFactorCode = reason.TwoFactorCode,
        };
        AlteTor.Contracts.Admin.RefundRequestDto request = await _caller
            .CallAsync(token => _client.AdminPaymentsRefuseAsync(requestId.ToString("D"), body, token), cancel)
            .ConfigureAwait(false);
        return ToRequest(request);
    }

    public async System.Threading.Tasks.Task<StaffRefunded> RefundAsync(
        string chargeId, AdminReason reason, System.Threading.CancellationToken cancel)
    {
        // Unlike the refund-request calls, the charge id travels in the body next to the reason
        // fields rather than in the path.
        System.ArgumentNullException.ThrowIfNull(chargeId);
        System.ArgumentNullException.ThrowIfNull(reason);
        AlteTor.Contracts.Admin.StaffRefundDto body = new()
        {
            ChargeId = chargeId,
            Reason = reason.Reason,
            CaseRef = reason.CaseRef,
            TwoFactorCode = reason.TwoFactorCode,
        };
        AlteTor.Contracts.Admin.StaffRefundedDto refunded = await _caller
            .CallAsync(token => _client.AdminPaymentsRefundAsync(body, token), cancel).ConfigureAwait(false);
        // The server's reply is copied field for field into StaffRefunded.
        return new StaffRefunded(refunded.ChargeId, refunded.AccountId, refunded.RemovedMs,
            refunded.PremiumEndsAt, refunded.Late);
    }

    public async System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<StripeEventRecord>>
        FailingEventsAsync(System.Threading.CancellationToken cancel)
    {
        // The Failing.Failing filter value is passed to the events endpoint, and each listed event
        // maps one to one onto a StripeEventRecord.
        StripeEventsDto listed = await _caller.CallAsync(
                token => _client.AdminPaymentsEventsAsync(Failing.Failing, token), cancel)
            .ConfigureAwait(false);
        return new System.Collections.Generic.List<StripeEventRecord>(System.Linq.Enumerable.Select(listed.Events,
            one => new StripeEventRecord(one.EventId, one.Type, one.CreatedAt, one.ProcessedAt, one.Error,
                one.Attempts)));
    }

    public async System.Threading.Tasks.Task RetryAsync(string eventId, System.Threading.CancellationToken cancel)
    {
        System.ArgumentNullException.ThrowIfNull(eventId);
        // The call is awaited for completion only; no result is mapped or returned.
        await _caller.CallAsync(token => _client.AdminPaymentsRetryAsync(eventId, token), cancel).ConfigureAwait(false);
    }

    public async System.Threading.Tasks.Task<PaymentsReconciliation> ReconciliationAsync(
        System.Threading.CancellationToken cancel)
    {
        ReconciliationDto view = await _caller
            .CallAsync(token => _client.AdminPaymentsReconciliationAsync(token), cancel).ConfigureAwait(false);
        // When Report is null, Day and CheckedAt become null and the differences become an empty
        // array. Unapplied is mapped either way and FailingEvents is passed through unchanged.
        // Kinds are turned into strings by Wire.
        return new PaymentsReconciliation(view.Report?.Day, view.Report?.CheckedAt,
            view.Report is { } report
                ? new System.Collections.Generic.List<BillingDifference>(System.Linq.Enumerable.Select(
                    report.Differences,
                    one => new BillingDifference(Wire(one.Kind), one.StripeId)))
                : System.Array.Empty<BillingDifference>(),
            new System.Collections.Generic.List<UnappliedPayment>(System.Linq.Enumerable.Select(view.Unapplied,
                one => new UnappliedPayment(Wire(one.Kind), one.StripeId, one.Day))),
            view.FailingEvents);
    }

    private static StaffCharge ToCharge(StaffChargeDto charge)
    {
        System.Guid? grantId = charge.GrantId;
        // Only Within7Days and OwnerOnly are kept; any other value, including one not listed here,
        // becomes None.
        StaffRefundAccess access = charge.Refund switch
        {
            StaffChargeDtoRefund.Within7Days => StaffRefundAccess.Within7Days,
            StaffChargeDtoRefund.OwnerOnly => StaffRefundAccess.OwnerOnly,
            _ => StaffRefundAccess.None,
        };
        return new StaffCharge(charge.ChargeId, charge.Amount, charge.Currency, charge.ChargedAt, charge.Paid,
            charge.Refunded, grantId, access);
    }

    /// <summary>
    /// Source and Status are turned into strings by Wire, so the domain grant holds text rather
    /// than contract enums.
    /// </summary>
    private static PaymentGrant ToGrant(AlteTor.Contracts.Admin.PaymentGrantDto grant) => new(grant.GrantId,
        Wire(grant.Source), grant.Days, grant.StartsAt, grant.EndsAt, Wire(grant.Status), grant.Amount, grant.Currency,
        grant.EndedAt);

    private static RefundRequest ToRequest(AlteTor.Contracts.Admin.RefundRequestDto request)
    {
        // Only Approved and Refused are carried over as they are; every other status, including
        // any unlisted one, reads as Pending.
        RefundRequestStatus status = request.Status switch
        {
            RefundRequestDtoStatus.Approved => RefundRequestStatus.Approved,
            RefundRequestDtoStatus.Refused => RefundRequestStatus.Refused,
            _ => RefundRequestStatus.Pending,
        };
        return new RefundRequest(request.RequestId, request.AccountId, request.GrantId, request.ChargeId,
            request.RequestedAt, status, request.DecidedAt, request.Reason);
    }

    /// <summary>
    /// The flag kind is turned into a string by Wire; the reference and creation time are copied as
    /// they are.
    /// </summary>
    private static AccountFlag ToFlag(AlteTor.Contracts.Admin.AccountFlagDto flag) => new(Wire(flag.Kind),
        flag.Reference, flag.CreatedAt);

    /// <summary>
    /// Prefers the converter's wire name and falls back to ToString when WireName returns null, so
    /// a value that has no wire name yields its C# member name.
    /// </summary>
    private static string Wire<T>(T value) where T : struct, System.Enum =>
        AlteTor.Contracts.Api.TolerantEnumConverter<T>.WireName(value) ?? value.ToString();
}
