/*
 * Turns realtime channel events, universe pause changes and connection status into Notices
 * entries. Attach wires the channel's UpdateScheduled and Reconnected events, the clock's
 * PauseChanged event and a reactor effect on the channel status to the matching public handlers,
 * and the handle it returns undoes all four. FeedbackUpdated and Announcement are not wired by
 * Attach and must be called by their owner. Two pieces of state decide what gets posted: the set
 * of update pairs already announced, and the last connection status seen.
 */
using AlteTor.App.Realtime;
using AlteTor.App.Shell;
using AlteTor.Contracts.Realtime;
using AlteTor.Core;
using AlteTor.Core.Reactive;
using AlteTor.Localization;
using AlteTor.Realtime;
using AlteTor.Workspace;

namespace AlteTor.App.Notifications;

/// <summary>Feed notifications from server events rather than exposing the realtime channel inside panels.</summary>
public sealed class NotificationSources
{
    private readonly Notices _notices;
    private readonly TimeProvider _time;
    /// <summary>
    /// Each (version, enforce time) pair posts once until Forget clears the set. The same version
    /// with a new enforce time is a new pair and posts again.
    /// </summary>
    private readonly HashSet<(string Version, DateTimeOffset EnforceAt)> _updates = [];
    /// <summary>
    /// Starting at Connecting means a Reconnecting status that arrives before any Connected posts
    /// no loss notice.
    /// </summary>
    private RealtimeStatus _status = RealtimeStatus.Connecting;

    /// <summary>
    /// Read on every announcement, so a changed locale applies to the next one. It defaults to
    /// English.
    /// </summary>
    public Func<string> Locale { get; init; } = () => "en";

    public NotificationSources(Notices notices, TimeProvider time)
    {
        ArgumentNullException.ThrowIfNull(notices);
        ArgumentNullException.ThrowIfNull(time);
        _notices = notices;
        _time = time;
    }

    public IDisposable Attach(RealtimeChannel channel, UniverseClock clock, Reactor reactor)
    {
        ArgumentNullException.ThrowIfNull(channel);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(reactor);

        channel.UpdateScheduled += UpdateScheduled;
        channel.Reconnected += Reconnected;
        clock.PauseChanged += Paused;
        // The effect handle is kept so that detaching can dispose it along with the three event
        // unsubscriptions.
        var status = reactor.Effect(() => ConnectionChanged(channel.Status.Value));
        return new Detach(() =>
        {
            channel.UpdateScheduled -= UpdateScheduled;
            channel.Reconnected -= Reconnected;
            clock.PauseChanged -= Paused;
            status.Dispose();
        });

        // PauseChanged passes no arguments, so this reads the clock's pause state and reason at
        // the moment the event fires.
        void Paused() => UniversePauseChanged(clock.IsPaused, clock.PauseReason);
    }

    /// <summary>
    /// A feedback reply: someone is waiting to hear back. It carries no content of
    /// its own; opening it leads to the feedback panel.
    /// </summary>
    public void FeedbackUpdated(FeedbackUpdatedPayload payload)
    {
        ArgumentNullException.ThrowIfNull(payload);
        _notices.Post(new Notification(
            NotificationCategory.Team,
            NoticeLevel.Info,
            L.Notifications.Feedback.Title,
            payload.UpdatedAt)
        {
            Body = L.Notifications.Feedback.Body,
            Address = PanelAddress.Create("feedback.mine"),
            RepeatKey = $"feedback:{payload.Id}",
        });
    }

    /// <summary>Allow the same version to prompt again.</summary>
    public void Forget() => _updates.Clear();

    public void Announcement(TeamAnnouncement announcement)
    {
        ArgumentNullException.ThrowIfNull(announcement);
        // Goes through Announce rather than Post. It is stamped with the current time, unlike
        // feedback, which takes the payload's UpdatedAt.
        _notices.Announce(new(
            NotificationCategory.Team,
            NoticeLevel.Info,
            L.Notifications.Announcement.Title,
            _time.GetUtcNow())
        {
            Body = L.Notifications.Announcement.Body(announcement.TextIn(Locale())),
            RepeatKey = $"announcement:{announcement.Id}",
        });
    }

    public void UpdateScheduled(ClientUpdateScheduledPayload payload)
    {
        ArgumentNullException.ThrowIfNull(payload);
        // Add returns false for a pair already seen, such as the same version rescheduled for the
        // same time, so nothing is posted twice.
        if (!_updates.Add((payload.Version, payload.EnforceAt))) return;
        _notices.Post(new(
            NotificationCategory.Updates,
            NoticeLevel.Info,
            L.Notifications.Update.Title(payload.Version),
            _time.GetUtcNow())
        {
            Body = L.Notifications.Update.Body(payload.EnforceAt),
            Address = PanelCatalog.SettingsAddress("about"),
            Deadline = payload.EnforceAt,
            RepeatKey = $"update:{payload.Version}",
        });
    }

    /// <summary>
    /// Any reason other than maintenance or outage gets the generic paused title. Pause and resume
    /// use different repeat keys, so each only groups with its own kind.
    /// </summary>
    public void UniversePauseChanged(bool paused, string reason) =>
        _notices.Post(paused
            ? new(
                NotificationCategory.Server,
                NoticeLevel.Warning,
                reason switch
                {
                    "maintenance" => L.Notifications.Paused.Maintenance,
                    "outage" => L.Notifications.Paused.Outage,
                    _ => L.Notifications.Paused.Other,
                },
                _time.GetUtcNow())
            {
                Body = L.Notifications.Paused.Body,
                RepeatKey = "universe.paused",
            }
            : new(NotificationCategory.Server, NoticeLevel.Success, L.Notifications.Resumed, _time.GetUtcNow())
            {
                RepeatKey = "universe.resumed",
            });

    public void ConnectionChanged(RealtimeStatus status)
    {
        // Only a drop from Connected to Reconnecting counts as lost. For example, Connecting
        // followed by Reconnecting posts nothing. The new status is stored either way.
        var lost = _status == RealtimeStatus.Connected && status == RealtimeStatus.Reconnecting;
        _status = status;
        if (lost)
            _notices.Post(new(NotificationCategory.Server, NoticeLevel.Warning, L.Notifications.ConnectionLost.Title, _time.GetUtcNow())
            {
                Body = L.Notifications.ConnectionLost.Body,
                RepeatKey = "connection.lost",
            });
    }

    /// <summary>
    /// Posted on every Reconnected event, whether or not a loss notice was shown before it.
    /// </summary>
    public void Reconnected() => _notices.Post(new(
        NotificationCategory.Server,
        NoticeLevel.Success,
        L.Notifications.ConnectionBack,
        _time.GetUtcNow())
    {
        RepeatKey = "connection.back",
    });

    /// <summary>
    /// Wraps the unsubscribe closure so Attach can return a plain IDisposable.
    /// </summary>
    private sealed class Detach(Action detach) : IDisposable
    {
        public void Dispose() => detach();
    }
}
