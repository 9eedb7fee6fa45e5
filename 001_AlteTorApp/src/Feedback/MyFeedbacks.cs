using AlteTor.Api;
using AlteTor.Api.Feedback;
using AlteTor.Core;
using AlteTor.Core.Reactive;

namespace AlteTor.App.Feedback;

/// <summary>
/// Drives the "My feedback" view: the signed-in account's own reports, newest
/// first, with older pages on request. Opening reads the newest page again; a
/// push changes an entry at once and has the list read again. Reconnecting
/// asks again, because a push that was out while we were away was not
/// buffered.
/// </summary>
public sealed class MyFeedbacks : IDisposable
{
    /// <summary>
    /// Only the generation and refresh counters guard against late answers. Nothing here is locked,
    /// so the calls are expected on one thread.
    /// </summary>
    private readonly MyFeedbacksOptions _options;
    private readonly State<MineView> _view;

    private string? _account;
    private Guid? _cursor;
    private int _pages;

    // The account a reading was asked for is not necessarily the one signed
    // in when it comes back: every sign-in change counts this up, and a
    // reading from before it is dropped.
    private int _generation;

    // Counts the readings of the newest page: only the one asked last decides
    // what is shown.
    private int _refreshes;

    private bool _disposed;
    private readonly CancellationTokenSource _stop = new();

    public MyFeedbacks(MyFeedbacksOptions options)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _view = options.Reactor.State(MineView.Idle);
    }

    public IReadOnlyState<MineView> View => _view;

    /// <summary>Opens the list and reads its newest page again. A fresher
    /// reading wins over an older one that comes back after it.</summary>
    public Task OpenAsync()
    {
        // Nobody is signed in: there is no one to ask about.
        string? account = _options.AccountId();
        if (account is null)
        {
            // Forget clears the account too, so the next sign-in is treated as a new account.
            Forget();
            _view.Value = MineView.Idle with { Load = MineLoad.SignedOut };
            return Task.CompletedTask;
        }

        // A different account's list is not this one's: the view starts over
        // for the new account.
        if (account != _account)
        {
            // Forget runs before the new account is set because it clears it; readings still out
            // for the old account then fail the generation check.
            Forget();
            _account = account;
            _view.Value = MineView.Idle;
        }

        return ReadNewestAsync();
    }

    // The next older page below what is shown; lines already there are not
    // added twice.
    public async Task LoadMoreAsync()
    {
        MineView current = _view.Value;
        // A null cursor means the server has no older page. Loading more before the list is ready
        // would have nothing to append to.
        if (current.Load != MineLoad.Ready || _cursor is not Guid cursor)
        {
            return;
        }

        // Taken before the await: if the account changes while the page is out, the page belongs
        // to the old account and is dropped.
        int generation = _generation;
        (FeedbackPage? page, AppError? error) = await ReadAsync(cursor);
        if (generation != _generation)
        {
            return;
        }

        // Read again after the await, since pushes or a fresh newest page may have changed the
        // view meanwhile.
        current = _view.Value;
        HashSet<Guid> known = [.. current.Items.Select(line => line.Id)];
        if (page is null)
        {
            // The pages already there stay; the failed page says so inline.
            _view.Value = current with { LoadMoreError = error };
            return;
        }

        _view.Value = current with
        {
            Items = [.. current.Items, .. page.Items.Where(line => !known.Contains(line.Id))],
            HasMore = page.NextCursor is not null,
            LoadMoreError = null
        };
        // The cursor only moves on success, so a failed page can be asked for again.
        _cursor = page.NextCursor;
        // Counts older pages appended; ReadNewestAsync uses it to keep them below a fresh newest
        // page.
        _pages++;
    }

    // A report just sent goes on top of the list, as the server would show it.
    public void Sent(FeedbackDetail feedback)
    {
        ArgumentNullException.ThrowIfNull(feedback);
        MineView current = _view.Value;
        // Before the list is ready, the coming read brings the report anyway. If it is already
        // there, a reading got it first.
        if (current.Load != MineLoad.Ready || current.Items.Any(line => line.Id == feedback.Id))
        {
            return;
        }

        _view.Value = current with
        {
            Items = [LineOf(feedback), .. current.Items]
        };
    }

    // A push about a status change: the line changes at once, and the list
    // is read again for the rest.
    public void Updated(Guid id, FeedbackStatus? status, DateTimeOffset at)
    {
        // Before the list is ready, the opening read brings the current status.
        if (_view.Value.Load != MineLoad.Ready)
        {
            return;
        }

        Change(id, line => line with { Status = status, UpdatedAt = at });
        // Not awaited: ReadAsync turns failures into values, so the discarded task does not fault
        // from the request.
        _ = ReadNewestAsync();
    }

    public void Reconnected()
    {
        if (_view.Value.Load == MineLoad.Ready)
        {
            _ = ReadNewestAsync();
        }
    }

    // The detail was read: its status and updated time are the server's, and
    // its replies count as read.
    public void Changed(FeedbackDetail feedback)
    {
        ArgumentNullException.ThrowIfNull(feedback);
        Change(feedback.Id, line => line with
        {
            Status = feedback.Status,
            UpdatedAt = feedback.UpdatedAt,
            UnreadReplies = 0
        });
    }

    // Nobody is signed in any longer: what was shown goes.
    public void SignedOut()
    {
        Forget();
        _view.Value = MineView.Idle;
    }

    public void Dispose()
    {
        _disposed = true;
        _stop.Cancel();
        _stop.Dispose();
    }

    /// <summary>A feedback's detail as a line of the list, with no unread
    /// replies.</summary>
    public static FeedbackLine LineOf(FeedbackDetail feedback) => new(
        feedback.Id,
        feedback.Kind,
        feedback.Summary,
        feedback.Status,
        feedback.CreatedAt,
        feedback.UpdatedAt,
        0);

    // The newest page, read again. Older pages already loaded stay below it.
    private async Task ReadNewestAsync()
    {
        int generation = _generation;
        int refresh = ++_refreshes;
        (FeedbackPage? page, AppError? error) = await ReadAsync(null);

        // Signed in or out since this was asked, or asked again since: this
        // answer is not the one to show.
        if (generation != _generation || refresh != _refreshes)
        {
            return;
        }

        MineView current = _view.Value;
        if (page is not null)
        {
            HashSet<Guid> fresh = [.. page.Items.Select(line => line.Id)];
            // Older lines are kept only if created no later than the fresh page's last line. A
            // line newer than that but missing from the fresh page has left the newest page and
            // goes. An empty fresh page keeps them all.
            DateTimeOffset oldest = page.Items.Count > 0 ? page.Items[^1].CreatedAt : DateTimeOffset.MaxValue;
            IEnumerable<FeedbackLine> older = _pages > 0
                ? current.Items.Where(line => !fresh.Contains(line.Id) && line.CreatedAt <= oldest)
                : Enumerable.Empty<FeedbackLine>();
            // Once older pages are loaded, the cursor points below them and must not be moved back
            // to the newest page's.
            if (_pages == 0)
            {
                _cursor = page.NextCursor;
            }

            _view.Value = current with
            {
                Load = MineLoad.Ready,
                Error = null,
                Items = [.. page.Items, .. older],
                HasMore = _cursor is not null
            };
        }
        else if (current.Load != MineLoad.Ready)
        {
            // A failed refresh of a ready list leaves it as shown; only a list never ready shows
            // the failure.
            _view.Value = current with { Load = MineLoad.Failed, Error = error };
        }
    }

    private async Task<(FeedbackPage? Page, AppError? Error)> ReadAsync(Guid? after)
    {
        try
        {
            return (await _options.Main.OnMainAsync(_options.Gateway.ListMineAsync(after, _stop.Token)), null);
        }
        catch (ApiRequestException error)
        {
            return (null, error.Error);
        }
        catch (Exception error)
        {
            return (null, new AppError("UNKNOWN", null, error.GetType().Name));
        }
    }

    private void Change(Guid id, Func<FeedbackLine, FeedbackLine> change)
    {
        MineView current = _view.Value;
        // An unknown id publishes no new view, so observers are not woken for nothing.
        if (current.Items.All(line => line.Id != id))
        {
            return;
        }

        _view.Value = current with { Items = [.. current.Items.Select(line => line.Id == id ? change(line) : line)] };
    }

    private void Forget()
    {
        // Bumping the generation makes every reading still out be dropped when it returns.
        _generation++;
        _account = null;
        _cursor = null;
        _pages = 0;
    }
}
