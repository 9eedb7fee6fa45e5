using AlteTor.Api;
using AlteTor.Api.Admin;
using AlteTor.Core;
using AlteTor.Core.Reactive;
using AlteTor.Localization;
using AlteTor.Session.Staff;

namespace AlteTor.App.Admin;

/// <summary>
/// The open ledger-check card and what it runs: the latest scheduled run - the alert when one
/// broke its balance - and every run after it, newest first, loaded on open and refreshed
/// after a run of the administrator's own. On-demand runs are hidden until the checkbox
/// shows them.
/// </summary>
public sealed class AdminLedgerCheck : IDisposable
{
    /// <summary>The runs one screenful holds, and so one load and one load more.</summary>
    public const int PageSize = 20;

    private readonly AdminLedgerOptions _options;
    private readonly State<LedgerCheckView> _view;

    /// <summary>
    /// The screen's lifetime: bumped when the list is reopened or the administrator is signed
    /// out, so an answer that arrives after the screen moved on cannot fill a list nobody is
    /// shown.
    /// </summary>
    private int _generation;
    private bool _disposed;
    private readonly CancellationTokenSource _stop = new();

    public AdminLedgerCheck(AdminLedgerOptions options)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _view = options.Reactor.State(LedgerCheckView.Idle);
        options.Admin.Cleared += Clear;
    }

    public IReadOnlyState<LedgerCheckView> View => _view;

    /// <summary>Why the screen is refused just now, if it is.</summary>
    public StaffDecision May => _options.Admin.May(StaffPermission.LedgerCheck);

    /// <summary>
    /// Names the refusal for a permission's screen alone (shared copy): an account without the
    /// permission may open the screen closed, but every action on it says why nothing moves.
    /// </summary>
    public Msg? Refusal => AdminTexts.Refusal(StaffPermission.LedgerCheck, May);

    /// <summary>The newest scheduled run shown, if any.</summary>
    public LedgerCheckRun? Latest => _view.Value.Scheduled;

    /// <summary>True when the newest scheduled run broke its balance - the alert the screen shows.</summary>
    public bool Alert => Latest is { Closes: false };

    /// <summary>
    /// Loads the first page of runs: every run, or only the scheduled ones while the checkbox
    /// hides the on-demand runs. A reopen reloads under the checkbox as it stands.
    /// </summary>
    public async Task OpenAsync()
    {
        // Any refusal message means the screen stays closed and nothing is loaded.
        if (Refusal.HasValue)
        {
            return;
        }
        // Bumping here drops any load more, run or earlier open still in flight.
        int generation = ++_generation;
        _view.Value = _view.Value with
        {
            Load = AdminLoad.Loading,
            LoadingMore = false,
            Runs = [],
            HasMore = false,
            Error = null
        };
        (LedgerCheckPage? page, AppError? failure) = await AttemptAsync(
            _options.Ledger.ChecksAsync(_view.Value.WithOnDemand, null, PageSize, _stop.Token));
        if (generation != _generation || _disposed)
        {
            return;
        }
        _view.Value = _view.Value with
        {
            Load = AdminLoad.Ready,
            Runs = page?.Runs ?? [],
            // The newest run that was not started on demand is the one the alert follows.
            Scheduled = (page?.Runs ?? []).FirstOrDefault(run => run.Kind != LedgerCheckKind.OnDemand),
            HasMore = page is { Runs.Count: PageSize },
            Error = failure
        };
    }

    /// <summary>Shows or hides the on-demand runs, reloading the list under the new filter.</summary>
    public Task ShowOnDemandAsync(bool shown)
    {
        // The choice is kept even when the open below is refused, so a later open uses it.
        _view.Value = _view.Value with { WithOnDemand = shown };
        return OpenAsync();
    }

    /// <summary>
    /// Loads the next page after the last run shown, appending it - the newest first, so ids
    /// only fall. An answer to a filter no longer on the screen is dropped, so a later page
    /// never lands inside a list it was never asked for.
    /// </summary>
    public async Task LoadMoreAsync()
    {
        if (Refusal.HasValue)
        {
            return;
        }
        LedgerCheckView shown = _view.Value;
        if (!shown.HasMore || shown.Runs.Count == 0)
        {
            return;
        }
        int generation = _generation;
        // Runs in the list are expected to carry an id. One without an id throws here.
        long before = shown.Runs[^1].Id!.Value;
        _view.Value = _view.Value with { LoadingMore = true, Error = null };
        (LedgerCheckPage? page, AppError? failure) = await AttemptAsync(
            _options.Ledger.ChecksAsync(shown.WithOnDemand, before, PageSize, _stop.Token));
        if (generation != _generation || _disposed)
        {
            return;
        }
        // The page was asked for under the checkbox state captured in shown. If that state changed
        // or a reopen is loading, the page is dropped.
        if (_view.Value.Load == AdminLoad.Loading || _view.Value.WithOnDemand != shown.WithOnDemand)
        {
            _view.Value = _view.Value with { LoadingMore = false };
            return;
        }
        _view.Value = _view.Value with
        {
            LoadingMore = false,
            Runs = [.. _view.Value.Runs, .. (page?.Runs ?? []).Where(NotShown)],
            HasMore = page is { Runs.Count: PageSize },
            Error = failure
        };
    }

    /// <summary>
    /// Runs the check on demand. The outcome is always recorded; while the on-demand runs are
    /// shown the list reloads so the new run appears on top.
    /// </summary>
    public async Task RunAsync(LedgerCheckRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Only one on-demand run at a time. A second request while one is running does nothing.
        if (Refusal.HasValue || _view.Value.Running)
        {
            return;
        }
        int generation = _generation;
        _view.Value = _view.Value with { Running = true, Error = null };
        (LedgerCheckRun? run, AppError? failure) = await AttemptAsync(
            _options.Ledger.RunCheckAsync(request, _stop.Token));
        if (generation != _generation || _disposed)
        {
            if (!_disposed)
            {
                _view.Value = _view.Value with { Running = false };
            }
            return;
        }
        // Running is lowered before any reload, so the reload below does not hold the lock.
        _view.Value = _view.Value with
        {
            Running = false,
            LastRun = run ?? _view.Value.LastRun,
            Error = failure
        };
        // While on-demand runs are hidden, the list is not reloaded and only LastRun changes.
        if (run is not null && _view.Value.WithOnDemand)
        {
            // The new run is the newest on whichever page holds it.
            await OpenAsync();
        }
    }

    public void Dispose()
    {
        // This is set before cancelling so the exception filter turns the cancelled calls into no
        // outcome.
        _disposed = true;
        _options.Admin.Cleared -= Clear;
        _stop.Cancel();
        _stop.Dispose();
    }

    private void Clear()
    {
        // Bumped so answers arriving after sign-out are dropped.
        _generation++;
        _view.Value = LedgerCheckView.Idle;
    }

    /// <summary>
    /// Runs one call and returns through MainThreadHop. Cancellation by disposal is treated as
    /// no outcome; service failures are turned into their AppError.
    /// </summary>
    private async Task<(T? Value, AppError? Failure)> AttemptAsync<T>(Task<T> call)
        where T : class
    {
        try
        {
            return (await MainThreadHop.OnMainAsync(_options.Main, call), null);
        }
        catch (OperationCanceledException) when (_disposed)
        {
            // Disposed: the administrator has left.
            return (null, null);
        }
        catch (ApiRequestException failure)
        {
            return (null, failure.Error);
        }
    }

    /// <summary>
    /// Whether the run is not on the screen yet. A run the dialog just recorded can already
    /// be the newest on the second page when the list behind it grew by one between loads -
    /// the same line would then show twice, which a check card has no place for.
    /// </summary>
    private bool NotShown(LedgerCheckRun run) => _view.Value.Runs.All(known => known.Id != run.Id);
}
