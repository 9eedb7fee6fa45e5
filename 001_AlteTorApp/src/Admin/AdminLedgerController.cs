/*
 * Declares the immutable state of the admin ledger screen, with its filter, loaded transactions,
 * paging, opened entry, export and error flags, and the gateways, mode, reactor and main-thread
 * handle its controller needs.
 */
using System.Collections.Immutable;
using AlteTor.Api.Admin;
using AlteTor.Core;
using AlteTor.Core.Reactive;
using AlteTor.Localization;

namespace AlteTor.App.Admin;

public sealed record LedgerView(
    AdminLoad Load,
    LedgerFilter Filter,
    IReadOnlyList<LedgerTransaction> Transactions,
    bool HasMore,
    bool LoadingMore,
    LedgerTransactionView? Opened,
    long? Opening,
    bool Exporting,
    Msg? Refusal,
    AppError? Error)
{
    /// <summary>
    /// Nothing is loaded or opened, no filter is set, and the list is empty.
    /// </summary>
    public static LedgerView Idle { get; } = new(
        AdminLoad.Idle, LedgerFilter.None, Array.Empty<LedgerTransaction>(),
        false, false, null, null, false, null, null);
}

public sealed record AdminLedgerOptions(
    IAdminLedgerGateway Ledger,
    IAdminGrantsGateway Grants,
    AdminMode Admin,
    Reactor Reactor,
    IMainThread Main);
