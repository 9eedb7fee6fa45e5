using AlteTor.Api.Auth;
using AlteTor.Api.Feedback;
using AlteTor.App.Shell;
using AlteTor.Contracts.Realtime;
using AlteTor.Core;
using AlteTor.Core.Logging;
using AlteTor.Core.Reactive;
using AlteTor.Realtime;
using AlteTor.Session;

namespace AlteTor.App.Feedback;

/// The feedback the client owns: what the player writes is kept on the device, safe to send exactly once, and
/// mirrored from the backend over the live connection. The app builds one of these on the platform it runs on
/// and keeps it for the whole session.
///
/// The pieces, each one testable on its own: <see cref="FeedbackForm"/> keeps and sends what the player writes,
/// <see cref="FeedbackOutbox"/> keeps and delivers what has been sent, and <see cref="MyFeedbacks"/> keeps and
/// shows what the account's own feedback is. This type only wires them to the connection and observes the player.
public sealed class FeedbackService : IDisposable
{
    /// <summary>
    /// How many recent changes made on this device are remembered to recognise their echoes.
    /// </summary>
    private const int OwnChangesKept = 32;

    /// What the shell should say to the player after an attempt to send (see <see cref="FeedbackNoticeKind"/>).
    public event Action<FeedbackNotice>? Notice;

    private readonly FeedbackServiceOptions _options;
    private readonly FeedbackDisk _disk;

    /// The trail of what the player did, kept for the rest of the shell.
    public CommandTrail Trail { get; } = new(20);

    /// Records the player's text, kind and images as they change and sends them when asked.
    public FeedbackForm Form { get; }

    /// The things the player wrote, kept until they are known to have been delivered.
    public FeedbackOutbox Outbox { get; }

    /// The feedback of the account that is signed in, kept up to date over the live connection.
    public MyFeedbacks Mine { get; }

    private readonly Effect _followAccount;

    private readonly Effect _followConnection;
    /// <summary>
    /// Changes made on this device, by feedback id and the update time the backend gave them.
    /// </summary>
    private readonly List<(Guid Id, DateTimeOffset Seen)> _own = [];
    private readonly List<FeedbackThread> _threads = [];
    private string? _account;
    private bool _accountKnown;
    private bool _disposed;

    public FeedbackService(FeedbackServiceOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        _options = options;
        _disk = new FeedbackDisk(options.OffMain, options.Log);

        // Read at each call rather than captured once, so every piece sees the account signed in
        // at that moment.
        string? AccountId() => _options.Account.Value?.Id;
        Outbox = new FeedbackOutbox(new FeedbackOutboxOptions(
            options.Gateway, options.Store, AccountId, _disk, options.Reactor, options.Main, options.Time,
            options.Log));
        Form = new FeedbackForm(new FeedbackFormOptions(
            options.Store, Outbox, options.Encoder, AccountId, _disk, options.Reactor, options.Main, options.Time,
            options.Log)
        { CrashedRun = options.CrashedRun });
        Mine = new MyFeedbacks(new MyFeedbacksOptions(options.Gateway, AccountId, options.Reactor, options.Main,
            options.Log));
        Outbox.Sent += (_, feedback) =>
        {
            // Recorded before the listing is told, so the backend's echo of it is not reported as
            // news.
            Own(feedback);
            Mine.Sent(feedback);
            Notice?.Invoke(new FeedbackNotice(FeedbackNoticeKind.Sent, Id: feedback.Id));
        };
        Outbox.Refused += (_, error) => Notice?.Invoke(new FeedbackNotice(FeedbackNoticeKind.Refused,
            ErrorCode: error.Code));

        // The account moving is what decides what is listed and whether what waits can be sent. The store fires
        // wherever the account store sits, so the work is brought to the main thread before anything observable
        // happens. Created after the rest, since it answers right away.
        _followAccount = options.Reactor.Effect(() =>
        {
            var account = options.Account.Value?.Id;
            options.Main.Post(() => AccountIs(account));
        });

        // Coming back online is what decides to retry what waited.
        _followConnection = options.Reactor.Effect(() =>
        {
            // Any other status change does nothing; only reaching Connected triggers a retry.
            if (options.Connection.Value != RealtimeStatus.Connected)
                return;
            options.Main.Post(() =>
            {
                // The post can run after Dispose, so the outbox is not touched once torn down.
                if (!_disposed)
                    Outbox.RetryNow();
            });
        });
    }

    /// Loads what was drafted and then delivers what waits for this account.
    public async Task StartAsync()
    {
        // The draft is loaded before the outbox starts.
        await Form.LoadAsync();
        await Outbox.StartAsync();
    }

    /// Sends what the form holds, and tells the shell how it went.
    public async Task<SendResult?> SendAsync()
    {
        var result = await Form.SendAsync();
        // Only queuing and rate limiting are announced here; delivery and refusal arrive later
        // through the outbox events. A null result announces nothing.
        FeedbackNotice? notice = result?.Outcome switch
        {
            SendOutcome.Queued => new FeedbackNotice(FeedbackNoticeKind.Queued),
            SendOutcome.RateLimited => new FeedbackNotice(FeedbackNoticeKind.RateLimited, Until: result.RetryAt),
            _ => null
        };
        if (notice is not null)
            Notice?.Invoke(notice);

        return result;
    }

    /// Opens a conversation on something the account asked about, and keeps it on the live connection.
    ///
    /// The thread lives as long as its holder does; <see cref="Dispose"/> tears down any it was not told to close.
    /// What the player writes there counts as the account's own change on this device.
    public FeedbackThread Thread(Guid id)
    {
        var thread = new FeedbackThread(new FeedbackThreadOptions(_options.Gateway, Mine, _options.Reactor,
            _options.Main, _options.Log), id);
        thread.Commented += Own;
        // Closed threads leave the list, so Dispose only tears down those still open.
        thread.Closed += closed => _threads.Remove(closed);
        _threads.Add(thread);
        return thread;
    }

    /// Takes in a change to something the account asked about, and reports whether it is news to this device
    /// rather than a change this device made itself.
    public bool Updated(string id, AlteTor.Contracts.Realtime.FeedbackStatus status, DateTimeOffset at)
    {
        // An update that cannot be read is dropped.
        if (!Guid.TryParse(id, out var feedback))
        {
            _options.Log.Warning("feedback", "An unreadable feedback update.");
            return false;
        }

        // A status this client does not know is passed on as null rather than dropping the update.
        var state = status switch
        {
            AlteTor.Contracts.Realtime.FeedbackStatus.New => AlteTor.Api.Feedback.FeedbackStatus.Received,
            AlteTor.Contracts.Realtime.FeedbackStatus.Read => AlteTor.Api.Feedback.FeedbackStatus.InAnalysis,
            AlteTor.Contracts.Realtime.FeedbackStatus.Closed => AlteTor.Api.Feedback.FeedbackStatus.Resolved,
            _ => (AlteTor.Api.Feedback.FeedbackStatus?)null
        };

        Mine.Updated(feedback, state, at);
        // A copy, since a thread closing during the update removes itself from the list.
        foreach (var thread in _threads.ToArray())
        {
            if (thread.Id == feedback)
                thread.Updated();
        }

        // A device's own change is matched on both id and update time, and the match is removed,
        // so the same echo arriving a second time counts as news. DateTimeOffset compares
        // instants, so differing offsets for the same moment still match.
        return !_own.Remove((feedback, at));
    }

    /// The connection was established again: the listing is re-read once.
    public void Reconnected() => Mine.Reconnected();

    /// Makes what has been asked so far as safe as it can be while the app is being taken away.
    ///
    /// Saves the draft and waits, for at most <paramref name="limit"/>, until the disk has taken everything that
    /// was handed to it.
    public void Flush(TimeSpan limit)
    {
        // The draft is handed to the disk first, so the wait below covers it too.
        Form.SavePending();
        _disk.WaitUntilIdle(limit);
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;

        // The effects go first, so no further work is posted while the pieces are torn down.
        _followAccount.Dispose();
        _followConnection.Dispose();
        // A copy, in case disposing a thread raises Closed and removes it from the list.
        foreach (var thread in _threads.ToArray())
            thread.Dispose();
        Form.Dispose();
        Outbox.Dispose();
        Mine.Dispose();
    }

    /// Decides what the account's feedback is, and what can be sent, from the account the store says is signed in.
    private void AccountIs(string? account)
    {
        // The flag makes the first answer count even when it is null; without it a signed-out
        // start would equal the initial null and never clear the listing.
        if (_disposed || (_accountKnown && account == _account))
            return;
        _accountKnown = true;
        _account = account;

        if (account is null)
        {
            Mine.SignedOut();
            return;
        }

        // A new account is in hand: what waits for it is tried right away.
        Outbox.RetryNow();
    }

    /// Remembers that this device changed the feedback, so the change it announces comes to it as its own.
    private void Own(FeedbackDetail feedback)
    {
        _own.Add((feedback.Id, feedback.UpdatedAt));
        // Oldest first: once a 33rd change is recorded, the first is forgotten, and a late echo of
        // it is reported as news.
        if (_own.Count > OwnChangesKept)
            _own.RemoveAt(0);
    }
}

/// One thing the player tried to send.
/// <param name="Id">The identifier it was saved under here. It is the id the backend saves it under, so the same
/// thing asked twice does not become two.</param>
/// <param name="CreatedAt">When it was saved here.</param>
/// <param name="Kind">What it is.</param>
/// <param name="Summary">A copy of the beginning of the text, kept here only so the list can show it later.</param>
/// <param name="Payload">What the player wrote.</param>
/// <param name="Images">The images it was sent with.</param>
/// <param name="Anonymous">Whether the player asked for it to be without a name.</param>
/// <param name="AccountId">Who asked for it. Queued things are only sent for this account.</param>
public sealed record QueuedFeedback(
    Guid Id,
    DateTimeOffset CreatedAt,
    FeedbackKind? Kind,
    string Summary,
    string Payload,
    IReadOnlyList<FeedbackImageUpload> Images,
    bool Anonymous,
    string AccountId)
{
    /// What the client tells the server.
    public FeedbackUpload Upload => new(Payload, Images, Anonymous);
}

/// What the player was last writing.
/// <param name="Draft">What the form holds.</param>
/// <param name="Snapshot">The game as the player last saw it, so the description carries what is on the screen.</param>
public sealed record SavedDraft(FeedbackDraft Draft, FeedbackSnapshot? Snapshot);

/// A store that keeps nothing between process launches: platforms, builds and tests that have no place to put it.
public sealed class MemoryFeedbackStore : IFeedbackStore
{
    /// <summary>
    /// One lock guards the draft, the captures and the queue, so callers may arrive from any
    /// thread.
    /// </summary>
    private readonly Lock _gate = new();
    private readonly Dictionary<Guid, byte[]> _captures = [];
    private readonly List<QueuedFeedback> _queue = [];

    private SavedDraft? _draft;

    public SavedDraft? LoadDraft()
    {
        using (_gate.EnterScope())
            return _draft;
    }

    public void SaveDraft(SavedDraft draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        using (_gate.EnterScope())
            _draft = draft;
    }

    public void DeleteDraft()
    {
        using (_gate.EnterScope())
            _draft = null;
    }

    public void SaveCapture(Guid id, byte[] png)
    {
        ArgumentNullException.ThrowIfNull(png);
        using (_gate.EnterScope())
            _captures[id] = png;
    }

    public byte[]? LoadCapture(Guid id)
    {
        using (_gate.EnterScope())
            return _captures.GetValueOrDefault(id);
    }

    public void KeepCaptures(IReadOnlyCollection<Guid> ids)
    {
        ArgumentNullException.ThrowIfNull(ids);
        using (_gate.EnterScope())
        {
            // The keys are copied first, since removing from the dictionary while enumerating its
            // keys throws.
            foreach (var id in _captures.Keys.Where(id => !ids.Contains(id)).ToList())
                _captures.Remove(id);
        }
    }

    public IReadOnlyList<QueuedFeedback> LoadQueue()
    {
        // A copy, so callers can read it outside the lock and later changes do not show through.
        using (_gate.EnterScope())
            return [.. _queue];
    }

    public void Enqueue(QueuedFeedback feedback)
    {
        ArgumentNullException.ThrowIfNull(feedback);
        using (_gate.EnterScope())
        {
            // The identifier is what names what has been asked, so asking again replaces what was saved rather
            // than adding a second copy to be delivered.
            _queue.RemoveAll(queued => queued.Id == feedback.Id);
            // A replaced entry moves to the end of the queue.
            _queue.Add(feedback);
        }
    }

    public void Remove(Guid id)
    {
        using (_gate.EnterScope())
            _queue.RemoveAll(queued => queued.Id == id);
    }
}
