using AlteTor.Api;
using AlteTor.Api.Admin;
using AlteTor.Core;
using AlteTor.Core.Reactive;
using AlteTor.Localization;
using AlteTor.Session.Staff;

namespace AlteTor.App.Admin;

/// <summary>Payments follows one selected Account, queued refund work, and 1 Stripe event list.</summary>
public sealed class AdminPayments : IDisposable
{
    private readonly AdminPaymentsOptions _options;
    private readonly State<PaymentsView> _view;
    private int _generation;
    private bool _disposed;
    private readonly CancellationTokenSource _stop = new();

    public AdminPayments(AdminPaymentsOptions options)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _view = options.Reactor.State(PaymentsView.Idle);
        options.Admin.Cleared += Clear;
    }

    /// <summary>Payments state for the desktop view.</summary>
    public IReadOnlyState<PaymentsView> View => _view;

    /// <summary>One capability refusal shared by Account lookup and queue work.</summary>
    public Msg? Refusal => AdminTexts.Refusal(StaffPermission.PaymentsRead, _options.Admin.May(StaffPermission.PaymentsRead));

    /// <summary>Decision refusal; approve and refuse both mutate.</summary>
    public Msg? DecisionRefusal => AdminTexts.Refusal(StaffPermission.PaymentsRefund, _options.Admin.May(StaffPermission.PaymentsRefund));

    /// <summary>Whether reconciliation shows work that still has to be applied.</summary>
    public bool UnappliedAlert => Refusal is null && _view.Value.Reconciliation?.Unapplied.Count > 0;

    /// <summary>Refund confirmation with the TOTP step required for one refund.</summary>
    public static HeavyAction RefundAction(StaffCharge charge)
    {
        ArgumentNullException.ThrowIfNull(charge);
        // Only OwnerOnly refund access (the late window) asks for the second-factor step.
        return charge.Refund is StaffRefundAccess.OwnerOnly ? new HeavyAction(false, null, true) : new HeavyAction(false, null, false);
    }

    /// <summary>Whether one Charge may be refunded by the signed-in role and age.</summary>
    public Msg? RefundRefusal(StaffCharge charge)
    {
        ArgumentNullException.ThrowIfNull(charge);
        if (charge.Refund is StaffRefundAccess.None) return L.Admin.Payments.NotRefundable;
        // The permission check receives an age of 0 hours for Within7Days access and 169 hours for any
        // other access; the charge's real age is never passed.
        var facts = new StaffActionFacts { ChargeAgeHours = charge.Refund is StaffRefundAccess.Within7Days ? 0 : 169 };
        return AdminTexts.Refusal(StaffPermission.PaymentsRefund, _options.Admin.May(StaffPermission.PaymentsRefund, facts));
    }

    /// <summary>Where money came from.</summary>
    public static Msg? SourceName(string source) => source switch
    {
        "card" => L.Admin.Payments.Source.Card,
        "pix" => L.Admin.Payments.Source.Pix,
        "renewal" => L.Admin.Payments.Source.Renewal,
        "manual" => L.Admin.Payments.Source.Manual,
        _ => null,
    };

    /// <summary>A Product Grant state.</summary>
    public static Msg? GrantStatusName(string status) => status switch
    {
        "active" => L.Admin.Payments.GrantStatus.Active,
        "refunded" => L.Admin.Payments.GrantStatus.Refunded,
        "revoked" => L.Admin.Payments.GrantStatus.Revoked,
        _ => null,
    };

    /// <summary>One difference between payment fact and Billing Profile access.</summary>
    public static Msg? DifferenceName(string kind) => kind switch
    {
        "session-not-granted" => L.Admin.Payments.DifferenceKind.SessionNotGranted,
        "renewal-not-granted" => L.Admin.Payments.DifferenceKind.RenewalNotGranted,
        "refund-not-applied" => L.Admin.Payments.DifferenceKind.RefundNotApplied,
        "partial-refund" => L.Admin.Payments.DifferenceKind.PartialRefund,
        "dispute-not-applied" => L.Admin.Payments.DifferenceKind.DisputeNotApplied,
        _ => null,
    };

    /// <summary>A refund request state.</summary>
    public static Msg RequestStatusName(RefundRequestStatus status) => status switch
    {
        RefundRequestStatus.Approved => L.Admin.Payments.RequestStatus.Approved,
        RefundRequestStatus.Refused => L.Admin.Payments.RequestStatus.Refused,
        _ => L.Admin.Payments.RequestStatus.Pending,
    };

    /// <summary>Loads the current tab.</summary>
    public Task OpenAsync() => ShowAsync(_view.Value.Tab);

    /// <summary>Loads one tab once; reopening the same tab is local.</summary>
    public async Task ShowAsync(PaymentsTab tab)
    {
        // Only a Ready tab is skipped; a Loading or Failed tab is read again.
        if (_view.Value.Tab == tab && _view.Value.Load == AdminLoad.Ready) return;
        if (Refusal is not null)
        {
            // A refused user gets an empty view, so data loaded under an earlier grant is not
            // kept.
            _view.Value = PaymentsView.Idle with { Tab = tab, Load = AdminLoad.Ready };
            return;
        }

        // Bumped before the await so any read still in flight sees a newer generation and drops
        // its result instead of overwriting this tab.
        var generation = ++_generation;
        _view.Value = _view.Value with { Tab = tab, Load = AdminLoad.Loading, Error = null };
        switch (tab)
        {
            // The Account tab loads nothing here, because it needs an id through LoadAccountAsync.
            case PaymentsTab.Account: _view.Value = _view.Value with { Load = AdminLoad.Ready }; break;
            case PaymentsTab.Queue: await ReadAsync(generation, token => _options.Gateway.RefundQueueAsync(token), (view, queue) => view with { Queue = queue }); return;
            case PaymentsTab.Events: await ReadAsync(generation, token => _options.Gateway.FailingEventsAsync(token), (view, events) => view with { Events = events }); return;
            default: _view.Value = PaymentsView.Idle with { Load = AdminLoad.Ready }; return;
        }
    }

    /// <summary>Loads one Account payment sheet.</summary>
    public async Task LoadAccountAsync(Guid accountId)
    {
        // Bumped even when refused, so an older read cannot land after the refusal reset below.
        var generation = ++_generation;
        if (Refusal is not null)
        {
            _view.Value = PaymentsView.Idle with { Tab = PaymentsTab.Account, Load = AdminLoad.Ready };
            return;
        }

        // The previous sheet is dropped so another account's charges never show while this one
        // loads.
        _view.Value = _view.Value with { Tab = PaymentsTab.Account, Load = AdminLoad.Loading, Account = null, Error = null };
        await ReadAsync(generation, token => _options.Gateway.AccountAsync(accountId, token), (view, sheet) => view with { Account = sheet });
    }

    /// <summary>Applies one queued refund; returns the failure, or null.</summary>
    public async Task<AppError?> ApproveAsync(Guid requestId)
    {
        // Returns null both when skipped (refused or another action busy) and on success, so null
        // alone does not mean the refund was applied.
        if (DecisionRefusal is not null || _view.Value.Busy is not null) return null;
        // Not bumped, so approving never cancels a load in progress; only a later tab switch,
        // lookup or Clear makes the result stale.
        var generation = _generation;
        _view.Value = _view.Value with { Busy = requestId.ToString("D"), Error = null };
        var (decided, error) = await AttemptAsync(_options.Gateway.ApproveAsync(requestId, _stop.Token));
        if (generation == _generation && !_disposed)
            _view.Value = decided is null ? _view.Value with { Busy = null, Error = error } : Decided(_view.Value with { Busy = null }, decided);
        else if (!_disposed && _view.Value.Busy == requestId.ToString("D"))
            _view.Value = _view.Value with { Busy = null };
        return error;
    }

    /// <summary>Refuses one queued refund with a reason; lets the request failure reach the caller.</summary>
    public async Task RefuseAsync(Guid requestId, HeavyActionRequest request, CancellationToken cancel)
    {
        ArgumentNullException.ThrowIfNull(request);
        var generation = _generation;
        // There is no Busy gate or catch here; request failures and cancellation reach the caller.
        var decided = await MainThreadHop.OnMainAsync(_options.Main, _options.Gateway.RefuseAsync(requestId, new AdminReason(request.Reason, request.Link, request.TwoFactorCode), cancel));
        if (generation != _generation || _disposed) return;
        _view.Value = Decided(_view.Value, decided);
    }

    /// <summary>Refunds one charge, then re-reads the owning Account.</summary>
    public async Task RefundAsync(StaffCharge charge, HeavyActionRequest request, CancellationToken cancel)
    {
        ArgumentNullException.ThrowIfNull(charge);
        ArgumentNullException.ThrowIfNull(request);
        // This repeats the UI check so a direct call cannot refund a charge the role may not
        // refund.
        if (RefundRefusal(charge) is not null) throw new InvalidOperationException("This role may not refund the charge.");
        var generation = _generation;
        var refunded = await MainThreadHop.OnMainAsync(_options.Main, _options.Gateway.RefundAsync(charge.ChargeId, new AdminReason(request.Reason, request.Link, request.TwoFactorCode), cancel));
        if (generation != _generation || _disposed) return;
        // The local update runs first: the charge is marked refunded and every queued request for
        // it leaves the queue, even if the re-read below fails.
        _view.Value = _view.Value with
        {
            Account = Refunded(_view.Value.Account, charge.ChargeId),
            Queue = _view.Value.Queue.Where(one => one.Request.ChargeId != charge.ChargeId).ToList(),
        };
        // The re-read uses the instance token, not the caller's, and its error is ignored, so the
        // local update stays.
        var (sheet, error) = await AttemptAsync(_options.Gateway.AccountAsync(refunded.AccountId, _stop.Token));
        if (generation != _generation || _disposed || sheet is null) return;
        _view.Value = _view.Value with { Account = sheet };
    }

    /// <summary>
    /// A missing sheet or charge list is returned unchanged.
    /// </summary>
    private static AccountPayments? Refunded(AccountPayments? sheet, string chargeId) => sheet?.Charges is null ? sheet : sheet with
    {
        Charges = sheet.Charges.Select(one => one.ChargeId == chargeId ? one with { Refunded = true, Refund = StaffRefundAccess.None } : one).ToList(),
    };

    /// <summary>Hands one Stripe event to the same idempotent handling; returns the failure, or null.</summary>
    public async Task<AppError?> RetryAsync(string eventId)
    {
        ArgumentNullException.ThrowIfNull(eventId);
        // Only successful retries enter Retried, so a failed event can be retried, while a
        // succeeded one cannot be retried again in this view.
        if (_view.Value.Retried.Contains(eventId) || _view.Value.Busy is not null) return null;
        var generation = _generation;
        _view.Value = _view.Value with { Busy = eventId, Error = null };
        AppError? error = null;
        try { await MainThreadHop.OnMainAsync(_options.Main, _options.Gateway.RetryAsync(eventId, _stop.Token)); }
        catch (OperationCanceledException) when (_disposed) { return null; }
        catch (ApiRequestException failure) { error = failure.Error; }
        if (generation != _generation || _disposed)
        {
            if (!_disposed && _view.Value.Busy == eventId) _view.Value = _view.Value with { Busy = null };
            return error;
        }
        _view.Value = _view.Value with { Busy = null, Error = error, Retried = error is null ? [.. _view.Value.Retried, eventId] : _view.Value.Retried };
        return error;
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Set before cancelling so the OperationCanceledException filters turn the resulting
        // cancellations into silent null results.
        _disposed = true;
        _options.Admin.Cleared -= Clear;
        // Cancel must run before Dispose; a disposed source cannot be cancelled.
        _stop.Cancel();
        _stop.Dispose();
    }

    /// <summary>
    /// The decided request leaves the queue and replaces its copy in the open account's request
    /// list.
    /// </summary>
    private static PaymentsView Decided(PaymentsView view, RefundRequest decided) => view with
    {
        Queue = view.Queue.Where(one => one.Request.RequestId != decided.RequestId).ToList(),
        Account = view.Account is null ? null : view.Account with { RefundRequests = view.Account.RefundRequests.Select(one => one.RequestId == decided.RequestId ? decided : one).ToList() },
    };

    private async Task ReadAsync<T>(int generation, Func<CancellationToken, Task<T>> read, Func<PaymentsView, T, PaymentsView> show) where T : class
    {
        var (value, error) = await AttemptAsync(read(_stop.Token));
        if (generation != _generation || _disposed) return;
        // A failure keeps the data already shown and only marks the load Failed.
        _view.Value = value is null ? _view.Value with { Load = AdminLoad.Failed, Error = error } : show(_view.Value, value) with { Load = AdminLoad.Ready };
    }

    private void Clear()
    {
        // Bumping the generation makes every in-flight read, decision and refund discard its
        // result, so nothing repopulates the view after it is reset to Idle.
        _generation++;
        _view.Value = PaymentsView.Idle;
    }

    private async Task<(T? Response, AppError? Error)> AttemptAsync<T>(Task<T> call) where T : class
    {
        // Cancellation is swallowed only after Dispose; any other cancellation reaches the caller.
        try { return (await MainThreadHop.OnMainAsync(_options.Main, call), null); }
        catch (OperationCanceledException) when (_disposed) { return (null, null); }
        catch (ApiRequestException failure) { return (null, failure.Error); }
    }

    /// <summary>Refusal confirmation for the queue'd row's "Refuse" button.</summary>
    public static HeavyAction RefuseAction { get; } = new(false, null, true);
}
