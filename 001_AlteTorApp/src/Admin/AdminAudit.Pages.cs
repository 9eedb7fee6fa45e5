using AlteTor.Api.Admin;
using AlteTor.Core;

namespace AlteTor.App.Admin;

/// <summary>The audit page's reads: the first page under a filter, the pages further back, and the chain's state.</summary>
public sealed partial class AdminAudit
{
    /// <summary>
    /// Shows the newest page under <paramref name="filter"/>, replacing whatever was loaded, and
    /// reads the chain's last check beside it.
    /// </summary>
    public async Task ApplyAsync(AuditFilter filter)
    {
        ArgumentNullException.ThrowIfNull(filter);
        // Bumped first, so a poll, a load more or an earlier apply still in flight drops its page.
        int generation = ++_generation;
        _view.Value = _view.Value with
        {
            Load = AdminLoad.Loading,
            Filter = filter,
            Entries = [],
            HasMore = false,
            LoadingMore = false,
            Exporting = false,
            Error = null,
        };

        CancellationToken stop = _stop.Token;
        (AuditPage? page, AppError? error) = await AttemptAsync(
            _options.Gateway.EntriesAsync(filter, before: null, after: null, PageSize, stop));
        // No check recorded yet reads as null, and a failed read keeps the state already shown.
        (AuditChainState? chain, _) = await AttemptAsync(_options.Gateway.ChainAsync(stop));
        if (generation != _generation || _disposed)
        {
            return;
        }

        _view.Value = page is null
            ? _view.Value with { Load = AdminLoad.Failed, Chain = chain ?? _view.Value.Chain, Error = error }
            : _view.Value with
            {
                Load = AdminLoad.Ready,
                Entries = page.Entries,
                HasMore = page.NextBefore is not null,
                Chain = chain ?? _view.Value.Chain,
            };
    }

    /// <summary>
    /// Appends the page before the oldest entry shown. One at a time, and only while the page is
    /// ready and the server said there is more.
    /// </summary>
    public async Task LoadMoreAsync()
    {
        AuditView view = _view.Value;
        if (view.Load != AdminLoad.Ready || !view.HasMore || view.LoadingMore || view.Entries.Count == 0)
        {
            return;
        }

        int generation = _generation;
        _view.Value = view with { LoadingMore = true, Error = null };
        (AuditPage? page, AppError? error) = await AttemptAsync(_options.Gateway.EntriesAsync(
            view.Filter, before: view.Entries[^1].Id, after: null, PageSize, _stop.Token));
        if (generation != _generation || _disposed)
        {
            return;
        }

        // A failed page keeps the entries shown, and the button, for another try.
        var known = _view.Value.Entries.Select(entry => entry.Id).ToHashSet();
        _view.Value = page is null
            ? _view.Value with { LoadingMore = false, Error = error }
            : _view.Value with
            {
                LoadingMore = false,
                Entries = [.. _view.Value.Entries, .. page.Entries.Where(entry => !known.Contains(entry.Id))],
                HasMore = page.NextBefore is not null,
            };
    }
}
