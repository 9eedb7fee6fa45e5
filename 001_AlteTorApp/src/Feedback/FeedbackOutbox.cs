using AlteTor.Api;
using AlteTor.Api.Feedback;
using AlteTor.Core;
using AlteTor.Core.Logging;
using AlteTor.Core.Reactive;

namespace AlteTor.App.Feedback;

/// <summary>
/// The reply from one attempt to send a line.
/// </summary>
public sealed record SendResult(
    SendOutcome Outcome,
    FeedbackDetail? Feedback = null,
    DateTimeOffset? RetryAt = null,
    AppError? Error = null);

/// <summary>
/// Everything the outbox needs to be built. One record keeps the constructor short and the
/// wiring in one place.
/// </summary>
public sealed record FeedbackOutboxOptions(
    IFeedbackGateway Gateway,
    IFeedbackStore Store,
    Func<string?> AccountId,
    FeedbackDisk Disk,
    Reactor Reactor,
    IMainThread Main,
    TimeProvider Time,
    ClientLog Log);

/// <summary>
/// The feedback outbox.
///
/// Every line is written to disk before anything else, so one cannot be lost by a crash or by
/// closing the app. The queue waits out a rate limit that is in effect and backs off when the
/// network or the server fails. The view reads it but never changes it.
/// </summary>
public sealed partial class FeedbackOutbox : IDisposable
{
    /// <summary>The wait after each failure, holding at the last value.</summary>
    public static readonly IReadOnlyList<TimeSpan> RetryDelays =
    [
        TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(5),
    ];

    /// <summary>How long to wait on a rate limit when the service did not say.</summary>
    public static readonly TimeSpan DefaultRateLimitWait = TimeSpan.FromMinutes(1);

    internal const string LogCategory = "feedback";

    private readonly FeedbackOutboxOptions _options;
    private readonly State<IReadOnlyList<OutboxLine>> _lines;
    private readonly MainThreadTimer _retry;
    private readonly List<QueuedFeedback> _queue = [];
    private readonly Dictionary<Guid, TaskCompletionSource<SendResult>> _waiting = [];
    private readonly HashSet<Guid> _discarded = [];

    private Guid? _sending;
    private double _progress;
    private CancellationTokenSource? _cancel;
    private DateTimeOffset? _limitedUntil;
    private int _failures;
    private bool _pumping;
    private bool _started;
    private bool _disposed;

    public FeedbackOutbox(FeedbackOutboxOptions options)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _lines = options.Reactor.State<IReadOnlyList<OutboxLine>>([]);
        _retry = new MainThreadTimer(options.Time, options.Main);
    }

    /// <summary>The lines, in the order they were written, each with where it stands.</summary>
    public IReadOnlyState<IReadOnlyList<OutboxLine>> Lines => _lines;

    /// <summary>Raised for each line that was sent and taken from the queue.</summary>
    public event Action<QueuedFeedback, FeedbackDetail>? Sent;

    /// <summary>Raised for each line the service refused, so the queue does not retry it.</summary>
    public event Action<QueuedFeedback, AppError>? Refused;

    /// <summary>Reads the queue back and starts sending it. Runs once.</summary>
    public async Task StartAsync()
    {
        if (_started)
        {
            return;
        }
        _started = true;

        IReadOnlyList<QueuedFeedback> saved = [];
        await MainThreadHop.OnMainAsync(_options.Main, DiskAsync(() => saved = _options.Store.LoadQueue()));
        // Saved lines go in front, since a SendAsync that finished before the load may already
        // have queued its line. Ids already queued are skipped, so that line is not kept twice.
        _queue.InsertRange(0, saved.Where(entry => _queue.All(queued => queued.Id != entry.Id)));

        Kick();
    }

    /// <summary>
    /// Adds a line to the end of the queue and returns where it stood once sent.
    /// </summary>
    public async Task<SendResult> SendAsync(QueuedFeedback feedback)
    {
        ArgumentNullException.ThrowIfNull(feedback, nameof(feedback));

        await MainThreadHop.OnMainAsync(_options.Main, DiskAsync(() => _options.Store.Enqueue(feedback)));
        // Discard was called for this id before it reached the queue. Enqueue has just written it,
        // so it is removed from disk again.
        if (_discarded.Remove(feedback.Id))
        {
            _ = DiskAsync(() => _options.Store.Remove(feedback.Id));
            return new SendResult(SendOutcome.Cancelled);
        }

        // Continuations run asynchronously, so the caller's code does not run inside Complete
        // while the pump is still changing the queue.
        TaskCompletionSource<SendResult> result = new(TaskCreationOptions.RunContinuationsAsynchronously);
        _waiting[feedback.Id] = result;
        _queue.Add(feedback);
        // A new line clears the back off and the failure count, so it is tried at once.
        _retry.Cancel();
        _failures = 0;
        Kick();

        return await result.Task.ConfigureAwait(false);
    }

    /// <summary>Tries again straight away, instead of waiting out the current back off.</summary>
    public void RetryNow()
    {
        if (_queue.Count == 0)
        {
            return;
        }
        _retry.Cancel();
        Kick();
    }

    /// <summary>Removes a line the person cancelled.</summary>
    public void Discard(Guid id)
    {
        QueuedFeedback? queued = _queue.Find(item => item.Id == id);
        if (queued is null)
        {
            _discarded.Add(id);
            return;
        }

        _queue.Remove(queued);
        _ = DiskAsync(() => _options.Store.Remove(id));

        // The line being sent is only cancelled here. Its waiter is not completed here.
        if (_sending == id)
        {
            _cancel?.Cancel();
        }
        else
        {
            Complete(id, new SendResult(SendOutcome.Cancelled));
        }
        Refresh();
    }

    public void Dispose()
    {
        // The flag is set first, so the pump loop and Refresh stop.
        _disposed = true;
        _retry.Dispose();
        _cancel?.Cancel();
    }

    private void Kick()
    {
        // A running pump looks for the next line on every pass, so here only the view is
        // refreshed.
        if (_pumping || _disposed)
        {
            Refresh();
            return;
        }

        _ = PumpAsync();
    }

    private async Task PumpAsync()
    {
        _pumping = true;
        try
        {
            while (!_disposed)
            {
                DateTimeOffset now = _options.Time.GetUtcNow();
                // While a rate limit holds, every waiter gets RateLimited with the time it ends.
                // Their lines stay queued, and the timer starts the pump again at that time.
                if (_limitedUntil is { } until && until > now)
                {
                    foreach (Guid id in _waiting.Keys.ToList())
                    {
                        Complete(id, new SendResult(SendOutcome.RateLimited, RetryAt: until));
                    }

                    _retry.Start(until - now, Kick);
                    break;
                }
                _limitedUntil = null;

                // Lines for an account that is not signed in are skipped, not waited on, so they
                // never block the lines behind them.
                QueuedFeedback? next = _queue.Find(CanGo);
                if (next is null)
                {
                    break;
                }

                // False stops the loop. WaitAfterFailure returns false after it has set its own
                // retry.
                if (!await AttemptAsync(next))
                {
                    break;
                }
            }
        }
        catch (Exception error)
        {
            _options.Log.Error(LogCategory, "The feedback queue stopped.", error);
        }
        finally
        {
            _pumping = false;
            // Waiters still open when the pump stops get Queued. Their lines stay in the queue and
            // on disk.
            foreach (Guid id in _waiting.Keys.ToList())
            {
                Complete(id, new SendResult(SendOutcome.Queued));
            }
            Refresh();
        }
    }

    private bool WaitAfterFailure(QueuedFeedback entry)
    {
        // The index is clamped to the last delay. _failures 0 waits 30 s, 1 waits 1 min, 2 waits 2
        // min, and 3 or more waits 5 min.
        TimeSpan delay = RetryDelays[Math.Min(_failures, RetryDelays.Count - 1)];
        _failures++;

        Complete(entry.Id, new SendResult(SendOutcome.Queued));
        _retry.Start(delay, Kick);
        return false;
    }

    private static bool IsTransient(ApiRequestException error)
    {
        // No status, any 5xx, 401, 408 or a network error code counts as transient. Any other
        // error does not.
        return error.Status is null or >= 500 or 401 or 408 || error.Error.Code == "NETWORK_ERROR";
    }

    /// <summary>Whether the line can be sent on the active session, rather than waiting for its own account.</summary>
    private bool CanGo(QueuedFeedback entry)
    {
        // A line that is not anonymous and has a null account never goes.
        return entry.Anonymous || (entry.AccountId is not null && entry.AccountId == _options.AccountId());
    }

    /// <summary>Takes a line off the queue, and off the disk.</summary>
    private void Leave(QueuedFeedback entry)
    {
        _queue.Remove(entry);
        _ = DiskAsync(() => _options.Store.Remove(entry.Id));
    }

    private void Complete(Guid id, SendResult result)
    {
        if (_waiting.Remove(id, out TaskCompletionSource<SendResult>? waiter))
        {
            waiter.TrySetResult(result);
        }
    }

    private Task<bool> DiskAsync(Action work) => _options.Disk.RunAsync(work);

    private void Refresh()
    {
        if (_disposed)
        {
            return;
        }
        string? signedIn = _options.AccountId();

        List<OutboxLine> lines = [];
        // Sending comes first, then NeedsAccount for another account's line, then RateLimited while
        // a limit is set, else Waiting.
        lines.AddRange(_queue.Select(entry => new OutboxLine(
            entry.Id,
            entry.Kind,
            entry.Summary,
            entry.CreatedAt,
            entry.Id == _sending ? OutboxStatus.Sending
                : !entry.Anonymous && entry.AccountId != signedIn ? OutboxStatus.NeedsAccount
                : _limitedUntil is null ? OutboxStatus.Waiting : OutboxStatus.RateLimited,
            entry.Id == _sending ? _progress : 0,
            _limitedUntil)));
        _lines.Value = lines.AsReadOnly();
    }

    /// <summary>Posts the percentage to the main thread, at most once at a time.</summary>
    private sealed class MainProgress : IProgress<double>
    {
        private readonly FeedbackOutbox _outbox;
        private readonly Guid _id;
        private int _posted;
        private double _latest;

        public MainProgress(FeedbackOutbox outbox, Guid id)
        {
            _outbox = outbox;
            _id = id;
        }

        public void Report(double value)
        {
            Volatile.Write(ref _latest, value);
            // Only one post is pending at a time. Later reports just overwrite _latest, and the
            // pending post picks them up.
            if (Interlocked.Exchange(ref _posted, 1) == 0)
            {
                _outbox._options.Main.Post(() =>
                {
                    // The flag is cleared before _latest is read, so a report that arrives after
                    // the read posts again.
                    Volatile.Write(ref _posted, 0);
                    // Progress that arrives after this line stopped sending is dropped.
                    if (_outbox._sending == _id)
                    {
                        _outbox._progress = Volatile.Read(ref _latest);
                        _outbox.Refresh();
                    }
                });
            }
        }
    }
}
