using AlteTor.Api;
using AlteTor.Api.Admin;
using AlteTor.Core;
using AlteTor.Core.Reactive;
using AlteTor.Localization;
using AlteTor.Session.Staff;

namespace AlteTor.App.Admin;

/// <summary>
/// The administrator's ledger: the transactions under a filter, newest first. The first page
/// loads on the first open; "load more" keeps appending, so the list grows by the page size
/// only when the administrator asks.
/// </summary>
public sealed class AdminLedger : IDisposable
{
    /// <summary>The transactions one screenful holds, and so one load and one load more.</summary>
    public const int PageSize = 50;

    private readonly AdminLedgerOptions _options;
    private readonly State<LedgerView> _view;

    /// <summary>
    /// The screen's lifetime, bumped when a filter is applied or the administrator is signed
    /// out, so an answer arriving after cannot fill a list that is no longer shown.
    /// </summary>
    private int _generation;
    private bool _disposed;
    private readonly CancellationTokenSource _stop = new();

    public AdminLedger(AdminLedgerOptions options)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _view = options.Reactor.State(LedgerView.Idle);
        options.Admin.Cleared += Clear;
    }

    public IReadOnlyState<LedgerView> View => _view;

    /// <summary>Why opening the list is refused just now, if it is.</summary>
    public StaffDecision May(LedgerFilter filter)
    {
        ArgumentNullException.ThrowIfNull(filter);
        // A filter without a company asks for the ledger across companies, which is judged as its
        // own fact.
        return _options.Admin.May(StaffPermission.LedgerRead, new StaffActionFacts
        {
            ManyCompanies = filter.Company is null
        });
    }

    /// <summary>Loads the first page; opening again reloads under the filter still typed in.</summary>
    public Task OpenAsync() => ApplyAsync(_view.Value.Filter);

    /// <summary>
    /// Shows the list for a filter, loading from the start and replacing whatever was shown -
    /// applying a new filter restarts the list, it does not extend the old one. The filter is
    /// shown at once instead of after the answer, so the administrator sees what they applied.
    /// </summary>
    public async Task ApplyAsync(LedgerFilter filter)
    {
        ArgumentNullException.ThrowIfNull(filter);
        if (May(filter).Allowed is false)
        {
            return;
        }
        // The generation is bumped before the view changes, so every load, load more, open or
        // export still in flight under the old filter finds a different number and drops its
        // answer.
        int generation = ++_generation;
        _view.Value = _view.Value with
        {
            Filter = filter,
            Load = AdminLoad.Loading,
            LoadingMore = false,
            Transactions = [],
            HasMore = false,
            Opened = null,
            Opening = null,
            Exporting = false,
            Error = null
        };
        // The typed user is remembered across the filters applied afterwards, so the next
        // filter does not need to name them.
        if (filter.Company is not null)
        {
            _options.Admin.RememberInput(_options.Admin.RememberedInput with { User = filter.Company });
        }
        (LedgerPage? page, AppError? failure) = await AttemptAsync(
            _options.Ledger.TransactionsAsync(filter, null, PageSize, _stop.Token));
        if (generation != _generation || _disposed)
        {
            return;
        }
        _view.Value = _view.Value with
        {
            Load = page is null ? AdminLoad.Failed : AdminLoad.Ready,
            Transactions = page?.Transactions ?? [],
            HasMore = page is { Transactions.Count: PageSize },
            Error = failure
        };
    }

    /// <summary>
    /// Loads the next page after the last transaction shown, appending it. The cursor is that
    /// transaction's id - the list is ordered newest first, so ids only fall as it goes on.
    /// </summary>
    public async Task LoadMoreAsync()
    {
        if (May(_view.Value.Filter).Allowed is false)
        {
            return;
        }
        LedgerView shown = _view.Value;
        // With nothing shown there is no last id to page from.
        if (!shown.HasMore || shown.Transactions.Count == 0)
        {
            return;
        }
        int generation = _generation;
        // The cursor is taken from the list as it was when the request went out. For example, if
        // the last id shown is 1042, the next page asks for ids below 1042.
        long before = shown.Transactions[^1].Id;
        // A transaction already on the screen is not appended a second time.
        HashSet<long> known = new(shown.Transactions.Select(transaction => transaction.Id));
        _view.Value = _view.Value with { LoadingMore = true, Error = null };
        (LedgerPage? page, AppError? failure) = await AttemptAsync(
            _options.Ledger.TransactionsAsync(shown.Filter, before, PageSize, _stop.Token));
        if (generation != _generation || _disposed)
        {
            return;
        }
        // The filter may have been applied again or the screen left and reopened while this
        // was in flight: an answer to a filter no longer on the screen is dropped, so a later
        // page never lands inside a list it was never asked for.
        if (_view.Value.Load == AdminLoad.Loading || _view.Value.Filter != shown.Filter)
        {
            // Lowered even when the page is dropped, so the spinner does not stay up.
            _view.Value = _view.Value with { LoadingMore = false };
            return;
        }
        // A failed page keeps the shown list. A null page matches no full page, so HasMore drops
        // to false.
        IReadOnlyList<LedgerTransaction> appended = page is null
            ? shown.Transactions
            : [.. shown.Transactions, .. page.Transactions.Where(transaction => !known.Contains(transaction.Id))];
        _view.Value = _view.Value with
        {
            LoadingMore = false,
            Transactions = appended,
            HasMore = page is { Transactions.Count: PageSize },
            Error = failure
        };
    }

    /// <summary>Opens one transaction's timeline.</summary>
    public async Task OpenTransactionAsync(long id)
    {
        if (May(_view.Value.Filter).Allowed is false)
        {
            return;
        }
        int generation = _generation;
        _view.Value = _view.Value with { Opening = id, Error = null };
        (LedgerTransactionView? view, AppError? failure) = await AttemptAsync(
            _options.Ledger.TransactionAsync(id, _view.Value.Filter.Company, _stop.Token));
        // The administrator may have gone on to a different transaction, left the screen, or
        // been signed out while this was in flight: only the answer they are still waiting on
        // may open a card.
        if (generation != _generation || _disposed || _view.Value.Opening != id)
        {
            return;
        }
        _view.Value = _view.Value with
        {
            Opened = view ?? _view.Value.Opened,
            Opening = null,
            Error = failure
        };
    }

    /// <summary>
    /// Clearing Opening also makes an open still in flight fail its Opening != id check, so the
    /// card does not reappear.
    /// </summary>
    public void CloseTransaction() => _view.Value = _view.Value with { Opened = null, Opening = null };

    /// <summary>
    /// Exports the filtered list as a file. Null when the export is refused, the call could
    /// not be made, or the answer came after the administrator moved on.
    /// </summary>
    public async Task<LedgerExportFile?> ExportAsync()
    {
        if (May(_view.Value.Filter).Allowed is false)
        {
            return null;
        }
        int generation = _generation;
        // Captured so the export, and the check after it, refer to the list shown when it was
        // asked for.
        LedgerFilter filter = _view.Value.Filter;
        _view.Value = _view.Value with { Exporting = true, Error = null };
        (LedgerExportFile? file, AppError? failure) = await AttemptAsync(
            _options.Ledger.ExportAsync(filter, _stop.Token));
        // Only the filter the administrator is still waiting on finishes the action: an
        // answer after they moved on to another list or left must not lower the lock that
        // another export or a reopen relies on holding.
        if (generation != _generation || _disposed || _view.Value.Filter != filter)
        {
            return null;
        }
        _view.Value = _view.Value with
        {
            Exporting = false,
            Error = file is null ? (failure ?? _view.Value.Error) : null
        };
        return file;
    }

    public void Dispose()
    {
        // This is set before cancelling, so the exception filter in AttemptAsync sees it and
        // cancelled calls end as no outcome instead of throwing.
        _disposed = true;
        _options.Admin.Cleared -= Clear;
        _stop.Cancel();
        _stop.Dispose();
    }

    private void Clear()
    {
        // Bumped so answers already in flight are dropped after sign-out.
        _generation++;
        _view.Value = LedgerView.Idle;
    }

    private async Task<(T? Value, AppError? Failure)> AttemptAsync<T>(Task<T> call)
        where T : class
    {
        try
        {
            // The answer comes back through MainThreadHop with _options.Main before anything
            // touches the view.
            return (await MainThreadHop.OnMainAsync(_options.Main, call), null);
        }
        catch (OperationCanceledException) when (_disposed)
        {
            return (null, null);
        }
        catch (ApiRequestException failure)
        {
            return (null, failure.Error);
        }
    }
}
