namespace AlteTor.Localization;

/// <summary>
/// Spans and instants as words. <see cref="L.Time"/>'s messages take their numbers already split;
/// this is where the split happens.
/// </summary>
public static class TimeText
{
    /// <summary>
    /// A span in its largest unit and, when it has one, the next: 125 seconds is minutes 2 and
    /// seconds 5, 26 hours is days 1 and hours 2. Parts of a second are dropped, and a negative span
    /// reads as no time at all.
    /// </summary>
    public static Msg Duration(TimeSpan span)
    {
        var seconds = Math.Max(0, (long)span.TotalSeconds);
        if (seconds < 60) return L.Time.Duration.Seconds(seconds);
        var minutes = seconds / 60;
        if (minutes < 60)
            return seconds % 60 == 0 ? L.Time.Duration.Minutes(minutes) : L.Time.Duration.MinutesSeconds(minutes, seconds % 60);
        var hours = minutes / 60;
        if (hours < 24)
            return minutes % 60 == 0 ? L.Time.Duration.Hours(hours) : L.Time.Duration.HoursMinutes(hours, minutes % 60);
        return hours % 24 == 0 ? L.Time.Duration.Days(hours / 24) : L.Time.Duration.DaysHours(hours / 24, hours % 24);
    }

    /// <summary>
    /// <paramref name="at"/> as seen from <paramref name="now"/>: "now" and "soon" within a minute,
    /// then whole minutes, hours or days, ago or ahead. The answer also says how long it stays
    /// true, so a label is written again only when its words change.
    /// </summary>
    public static RelativeTime Relative(DateTimeOffset at, DateTimeOffset now)
    {
        var ahead = at > now;
        var gap = ahead ? at - now : now - at;
        if (gap < TimeSpan.FromMinutes(1))
        {
            // "Soon" turns into "now" when the instant arrives; "now" into a minute ago a minute later.
            return ahead ? new(L.Time.Relative.Soon, gap) : new(L.Time.Relative.Now, TimeSpan.FromMinutes(1) - gap);
        }

        var unit = gap < TimeSpan.FromHours(1) ? TimeSpan.FromMinutes(1)
            : gap < TimeSpan.FromDays(1) ? TimeSpan.FromHours(1) : TimeSpan.FromDays(1);
        var count = gap.Ticks / unit.Ticks;
        var into = TimeSpan.FromTicks(gap.Ticks % unit.Ticks);
        // Ahead, the count drops once the part past a whole unit has gone by; behind, it grows once
        // the rest of the unit has.
        var refresh = ahead ? into : unit - into;
        var text = (ahead, unit.TotalMinutes) switch
        {
            (true, 1) => L.Time.Relative.InMinutes(count),
            (true, 60) => L.Time.Relative.InHours(count),
            (true, _) => L.Time.Relative.InDays(count),
            (false, 1) => L.Time.Relative.MinutesAgo(count),
            (false, 60) => L.Time.Relative.HoursAgo(count),
            (false, _) => L.Time.Relative.DaysAgo(count),
        };
        return new(text, refresh);
    }
}

/// <summary>An instant as words, and how long until those words change.</summary>
/// <param name="Text">The words for the instant.</param>
/// <param name="Refresh">How long the words stay right; zero when they change at once.</param>
public readonly record struct RelativeTime(Msg Text, TimeSpan Refresh);
