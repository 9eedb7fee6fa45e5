using AlteTor.Localization;
using AlteTor.Workspace;

namespace AlteTor.App.Notifications;

/// <summary>
/// One notice: what it is about, how loud it is, its line and when it happened. The
/// centre files it and a toast may show it; both read the same record.
/// </summary>
public sealed record Notification(NotificationCategory Category, NoticeLevel Level, Msg Title, DateTimeOffset At)
{
    /// <summary>The sentence under the title; null when the title says it all.</summary>
    public Msg? Body { get; init; }

    /// <summary>The panel opening the notice leads to; null when it leads nowhere.</summary>
    public PanelAddress? Address { get; init; }

    /// <summary>When what it announces falls due, shown beside its time.</summary>
    public DateTimeOffset? Deadline { get; init; }

    /// <summary>Notices with the same key are one entry, counted, rather than a list of repeats.</summary>
    public string? RepeatKey { get; init; }
}
