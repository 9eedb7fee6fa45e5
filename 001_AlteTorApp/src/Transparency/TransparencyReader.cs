using AlteTor.Api;
using AlteTor.Api.Admin;
using AlteTor.Api.Transparency;
using AlteTor.Core;
using AlteTor.Core.Reactive;

namespace AlteTor.App.Transparency;

/// <summary>
/// The signed-out monthly summary's state (user-documentation 042-public-kpis): the published
/// figures described in the clear's two languages, beyond any territory, and the cash form
/// beside the token form.
/// </summary>
/// <param name="Options">
/// The gateway fetched, the reactor publishing, the dispatcher answering, and the clock
/// deciding which month has ended. The clock travels with it because a month's end is a time,
/// and a test raises it instead of waiting for a month to pass.
/// </param>
public sealed record TransparencyReaderOptions(
    IPublicTransparencyGateway Gateway, Reactor Reactor, IMainThread Main, TimeProvider Time);

/// <summary>
/// Reads the monthly public summary on the sign-in screen (user-documentation 042-public-kpis),
/// and reads it newly the moment its figures turn. It browses month by month — the latest, then
/// each earlier month the published record carries, never the one that has not ended — answers
/// honestly when the figures are not yet published, and guards every reaction on the dispatcher
/// so the view is replaced wholesale from one thread.
/// </summary>
/// <remarks>
/// A token carries no claim about the person (041), so a signed-out visitor reads the figures
/// under the same control a signed-in one reads, with no member figure under either.
/// </remarks>
public sealed class TransparencyReader : IDisposable
{
    private readonly TransparencyReaderOptions _options;
    private readonly State<PublicSummaryView> _view;
    private readonly CancellationTokenSource _stop = new();

    // Every fetch takes the next generation, and a result settles the view only when it is the
    // one still asked for — so turning a month back before its figures return never shows those
    // figures as though they were the current month's.
    private int _generation;
    private bool _disposed;

    /// <summary>Remembers where the figures are read, and publishes its idle view.</summary>
    public TransparencyReader(TransparencyReaderOptions options)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _view = options.Reactor.State(PublicSummaryView.Idle);
    }

    /// <summary>The screen's binding source: what the summary is doing and what it holds.</summary>
    public IReadOnlyState<PublicSummaryView> View => _view;

    /// <summary>Whether an earlier month of the ended record can be read (public-kpis 02).</summary>
    public bool CanGoPrevious => _view.Value.Month is not null;

    /// <summary>
    /// Whether a later month can be read (public-kpis 02): the one after the shown is the ended
    /// month or earlier, so the month that has not ended stays out of reach — no kpis-wrong-present
    /// before it has ended.
    /// </summary>
    public bool CanGoNext
    {
        get
        {
            var shown = _view.Value.Month;
            // The bound is the last ended month at the clock's present. When the shown month is
            // that one, its next lies after it and the answer is false. With no month shown, the
            // answer is false too: that happens while the latest loads, or when a read returned no
            // month.
            return shown is not null && !MonthCursor.After(MonthCursor.Next(shown), MonthCursor.LastEnded(_options.Time.GetUtcNow()));
        }
    }

    /// <summary>
    /// The text in the reader's language, beneath every territory: a locale the summary knows
    /// names itself in it, and every other reads the English the summary always carries.
    /// </summary>
    public static string TextIn(PublishedSummary summary, string locale)
    {
        ArgumentNullException.ThrowIfNull(summary);
        return Portuguese(locale) ? summary.TextPtBr : summary.TextEn;
    }

    /// <summary>A ranked item's name in the reader's language, beside its id (kpis-clear 01).</summary>
    public static string NameIn(SummaryItem item, string locale)
    {
        ArgumentNullException.ThrowIfNull(item);
        return Portuguese(locale) ? item.NamePtBr : item.NameEn;
    }

    /// <summary>Reads the latest published month (kpis-signedout 01, 02).</summary>
    public Task OpenAsync() => ReadAsync(null);

    /// <summary>Reads the earlier month, when the record carries one before the shown (kpis-timeline 01, 02).</summary>
    public Task PreviousAsync()
    {
        var shown = _view.Value.Month;
        return shown is null ? Task.CompletedTask : ReadAsync(MonthCursor.Previous(shown));
    }

    /// <summary>
    /// Reads the later month, bounded at the ended month — never the one that has not ended
    /// (kpis-timeline 02).
    /// </summary>
    public Task NextAsync() => CanGoNext ? ReadAsync(MonthCursor.Next(_view.Value.Month!)) : Task.CompletedTask;

    /// <summary>From a state that failed or was not found to try the read again (kpis-signedout 04).</summary>
    public Task RetryAsync() => ReadAsync(_view.Value.Month);

    /// <summary>Abandons the read the screen leaves with; a read still flying settles nothing after it.</summary>
    public void Dispose()
    {
        // This is set before cancelling, so the read that wakes cancelled meets the filter that
        // swallows its cancellation and the checks that settle nothing.
        _disposed = true;
        _stop.Cancel();
        _stop.Dispose();
    }

    private static bool Portuguese(string locale) =>
        locale?.StartsWith("pt", StringComparison.OrdinalIgnoreCase) == true;

    private async Task ReadAsync(string? month)
    {
        // The number is taken before the first await, so a later call always holds a larger number
        // than any read still in flight.
        var generation = ++_generation;
        // The loading view already carries the asked month, so a retry after a failure asks for it
        // again. For the latest read the month is null, which turns both browse directions off
        // until the figures return.
        _view.Value = new PublicSummaryView(SummaryLoad.Loading, month, null, null);
        PublishedSummary? summary;
        try
        {
            summary = await MainThreadHop.OnMainAsync(
                _options.Main,
                month is null
                    ? _options.Gateway.LatestAsync(_stop.Token)
                    : _options.Gateway.MonthAsync(month, _stop.Token));
        }
        catch (OperationCanceledException) when (_disposed)
        {
            return;
        }
        catch (ApiRequestException failure)
        {
            // A read that is no longer the open one — the screen left, or the visitor turned to
            // another month — settles nothing; the read they asked for is the one honest.
            if (generation == _generation && !_disposed)
            {
                _view.Value = new PublicSummaryView(SummaryLoad.Failed, month, null, failure.Error);
            }

            return;
        }

        if (generation != _generation || _disposed)
        {
            return;
        }

        // The latest read asks with no month, so the month shown is the one the summary names. A
        // null summary keeps the asked month, which is null after OpenAsync.
        _view.Value = new PublicSummaryView(SummaryLoad.Ready, summary?.Month ?? month, summary, null);
    }
}
