/*
 * Immutable records that carry payment reconciliation results and per-item summary totals and
 * counts; they hold data only and do no work.
 */
namespace AlteTor.Api.Admin;

public sealed record BillingDifference(string Kind, string StripeId);

public sealed record UnappliedPayment(string Kind, string StripeId, string Day);

/// <summary>
/// Day and CheckedAt are nullable, so a reconciliation result can carry no day or check time.
/// </summary>
public sealed record PaymentsReconciliation(
    string? Day,
    DateTimeOffset? CheckedAt,
    IReadOnlyList<BillingDifference> Differences,
    IReadOnlyList<UnappliedPayment> Unapplied,
    int FailingEvents);

/// <summary>
/// Given, Taken and the two correction totals are separate long counters.
/// </summary>
public sealed record SummaryItem(
    string Item,
    string NameEn,
    string NamePtBr,
    string Unit,
    double Quantum,
    long Given,
    long Taken,
    long CorrectionAdded,
    long CorrectionRemoved);

public sealed record SummaryCounts(int Corrections, int Freezes, int Bans, int Suspensions, int Refunds);
