using AlteTor.Localization;
using AlteTor.Workspace;

namespace AlteTor.App.Notifications;

/// <summary>One filed notice: its id in the centre, the latest notice under its key, whether it was read and how often it came.</summary>
public sealed record CenterEntry(int Id, Notification Notification, bool Read, int Count);

/// <summary>The entries of one local day, newest first.</summary>
public sealed record CenterDay(DateOnly Day, IReadOnlyList<CenterEntry> Entries);

/// <summary>
/// The record of notices the player can consult: newest first, repeats of one key kept as one
/// entry with a count, each read or not. Lives on the main thread; <see cref="Changed"/> fires
/// after every change.
/// </summary>
public sealed class NotificationCenter
{
    private readonly List<CenterEntry> _entries = [];
    private int _nextId = 1;

    public event Action? Changed;

    /// <summary>Every entry, newest first.</summary>
    public IReadOnlyList<CenterEntry> Entries => _entries;

    /// <summary>How many entries are not read yet.</summary>
    public int Unread => _entries.Count(entry => !entry.Read);

    /// <summary>The categories that have entries, in the enum's order.</summary>
    public IReadOnlyList<NotificationCategory> Categories =>
        [.. _entries.Select(entry => entry.Notification.Category).Distinct().Order()];

    /// <summary>
    /// Files a notice at the top. One with the key of an entry already filed replaces that entry,
    /// counted once more and unread again.
    /// </summary>
    public void Add(Notification notification)
    {
        ArgumentNullException.ThrowIfNull(notification);
        var count = 1;
        var id = 0;
        if (notification.RepeatKey is { } key
            && _entries.FindIndex(entry => entry.Notification.RepeatKey == key) is var index and >= 0)
        {
            count = _entries[index].Count + 1;
            id = _entries[index].Id;
            _entries.RemoveAt(index);
        }
        _entries.Insert(0, new CenterEntry(id == 0 ? _nextId++ : id, notification, false, count));
        Changed?.Invoke();
    }

    /// <summary>The entries of one category, or all of them for null.</summary>
    public IReadOnlyList<CenterEntry> Shown(NotificationCategory? filter)
        => [.. _entries.Where(entry => filter is null || entry.Notification.Category == filter)];

    /// <summary>The shown entries grouped by their day in <paramref name="zone"/>, newest day first.</summary>
    public IReadOnlyList<CenterDay> ByDay(TimeZoneInfo zone, NotificationCategory? filter)
    {
        ArgumentNullException.ThrowIfNull(zone);
        return [.. Shown(filter)
            .GroupBy(entry => DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(entry.Notification.At, zone).DateTime))
            .OrderByDescending(group => group.Key)
            .Select(group => new CenterDay(group.Key, [.. group]))];
    }

    /// <summary>The heading of a day: today, yesterday, or its date.</summary>
    public static Msg DayTitle(DateOnly day, DateOnly today)
    {
        if (day == today) return L.Notifications.Today;
        if (day == today.AddDays(-1)) return L.Notifications.Yesterday;
        // Noon UTC shows as the same date in the zones from UTC-12 to UTC+11.
        return L.Notifications.Day(new DateTimeOffset(day.ToDateTime(new TimeOnly(12, 0)), TimeSpan.Zero));
    }

    public void MarkRead(int id)
    {
        var index = _entries.FindIndex(entry => entry.Id == id);
        if (index < 0 || _entries[index].Read) return;
        _entries[index] = _entries[index] with { Read = true };
        Changed?.Invoke();
    }

    /// <summary>Marks the entries of one category read, or all of them for null.</summary>
    public void MarkAllRead(NotificationCategory? filter)
    {
        var changed = false;
        for (var i = 0; i < _entries.Count; i++)
        {
            if (!_entries[i].Read && (filter is null || _entries[i].Notification.Category == filter))
            {
                _entries[i] = _entries[i] with { Read = true };
                changed = true;
            }
        }
        if (changed) Changed?.Invoke();
    }

    /// <summary>Drops the entries of one category, or all of them for null.</summary>
    public void Clear(NotificationCategory? filter = null)
    {
        if (_entries.RemoveAll(entry => filter is null || entry.Notification.Category == filter) > 0)
        {
            Changed?.Invoke();
        }
    }

    /// <summary>Opens an entry: it counts as read, and its panel, if it names one, is where to go.</summary>
    public PanelAddress? Open(int id)
    {
        var entry = _entries.Find(entry => entry.Id == id);
        if (entry is null) return null;
        MarkRead(id);
        return entry.Notification.Address;
    }

    /// <summary>Opens a notice from its toast: its entry, if it was filed, counts as read.</summary>
    public PanelAddress? Open(Notification notification)
    {
        ArgumentNullException.ThrowIfNull(notification);
        if (_entries.Find(entry => ReferenceEquals(entry.Notification, notification)) is { } entry)
        {
            MarkRead(entry.Id);
        }
        return notification.Address;
    }
}
