using AlteTor.Api;
using AlteTor.Api.Admin;
using AlteTor.Core;
using AlteTor.Core.Reactive;
using AlteTor.Session.Staff;

namespace AlteTor.App.Admin;

/// <summary>Payments workspace inputs.</summary>
/// <param name="Gateway">Administrative HTTP surface.</param>
/// <param name="Admin">Role and lock state.</param>
/// <param name="Reactor">Reactive graph root.</param>
/// <param name="Main">Dispatcher for HTTP resumes.</param>
public sealed record AdminPaymentsOptions(
    IAdminPaymentsGateway Gateway,
    AdminMode Admin,
    Reactor Reactor,
    IMainThread Main);

/// <summary>Records displayed by the payments workspace.</summary>
/// <param name="Tab">Fixed administrative destination.</param>
/// <param name="Load">State of the reads backing the tab.</param>
/// <param name="Queue">Awaiting refunds.</param>
/// <param name="Account">Payment state of one account.</param>
/// <param name="Events">Stripe event results.</param>
/// <param name="Retried">Event ids submitted for retry.</param>
/// <param name="Reconciliation">Reconciliation diagnostic window.</param>
/// <param name="Busy">Mutation currently in flight.</param>
/// <param name="Error">Recoverable admin failure.</param>
public sealed record PaymentsView(
    PaymentsTab Tab,
    AdminLoad Load,
    IReadOnlyList<QueuedRefund> Queue,
    AccountPayments? Account,
    IReadOnlyList<StripeEventRecord> Events,
    IReadOnlyList<string> Retried,
    PaymentsReconciliation? Reconciliation,
    string? Busy,
    AppError? Error)
{
    /// <summary>Baseline before the workspace opens.</summary>
    public static PaymentsView Idle { get; } = new(
        PaymentsTab.Queue,
        AdminLoad.Idle,
        Array.Empty<QueuedRefund>(),
        null,
        Array.Empty<StripeEventRecord>(),
        Array.Empty<string>(),
        null,
        null,
        null);
}
