using AlteTor.Core;
using Msg = AlteTor.Localization.Msg;
using L = AlteTor.Localization.L;

namespace AlteTor.App.Shell;

/// <summary>Texts for the bottom status bar.</summary>
public static class StatusLine
{
    /// <summary>
    /// Null when there is no next attempt or it is already due. Rounds up so a pending retry never
    /// reads 0: 0.3 s left gives 1, and 4.01 s gives 5.
    /// </summary>
    public static int? RetrySeconds(DateTimeOffset? nextAttempt, DateTimeOffset now) => nextAttempt is { } at && at > now
        ? (int)Math.Ceiling((at - now).TotalSeconds) : null;

    /// <summary>The pause reason's message; an unknown reason reads as other.</summary>
    public static Msg PauseReason(string reason) => reason switch
    {
        "maintenance" => L.StatusBar.PauseReason.Maintenance,
        "outage" => L.StatusBar.PauseReason.Outage,
        _ => L.StatusBar.PauseReason.Other
    };

    /// <summary>The universe clock's short status-bar text, or while paused, the pause with its reason.</summary>
    public static Msg UniverseText(UniverseClock clock, AlteTor.Localization.Localizer localizer)
    {
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(localizer);
        // Without a universe time the text reads as unknown, even while paused.
        return clock.NowUt is not long now
            ? L.StatusBar.UniverseUnknown
            : clock.IsPaused ? L.StatusBar.UniversePaused(localizer.Text(PauseReason(clock.PauseReason))) : L.StatusBar.Universe(DateTimeOffset.FromUnixTimeMilliseconds(now));
    }

    /// <summary>The universe clock's tooltip: its date with the universe time in UTC, or while paused, the paused variant with the reason.</summary>
    public static Msg UniverseHint(UniverseClock clock, AlteTor.Localization.Localizer localizer)
    {
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(localizer);
        if (clock.NowUt is not long utMs)
        {
            return L.StatusBar.UniverseUnknownHint;
        }
        var universe = DateTimeOffset.FromUnixTimeMilliseconds(utMs);
        var universeTime = localizer.TextInUtc(L.StatusBar.Utc(universe));
        return clock.IsPaused
            ? L.StatusBar.UniversePausedHint(universe, universeTime, localizer.Text(PauseReason(clock.PauseReason)))
            : L.StatusBar.UniverseHint(universe, universeTime);
    }

    /// <summary>The real clock's tooltip: the dates culture's time zone with offset, universe time (UTC) alongside.</summary>
    public static Msg RealHint(DateTimeOffset now, AlteTor.Localization.Localizer localizer)
    {
        ArgumentNullException.ThrowIfNull(localizer);
        return L.StatusBar.RealHint(ZoneName(localizer.Dates.TimeZone, now), localizer.TextInUtc(L.StatusBar.Utc(now)));
    }

    /// <summary>Every channel except production asks for feedback.</summary>
    public static bool AsksForFeedback(BuildChannel channel) => channel != BuildChannel.Production;

    /// <summary>The channel's status-bar label; none for production.</summary>
    public static Msg? ChannelTag(BuildChannel channel) => channel != BuildChannel.Production
        ? AppIdentity.ChannelName(channel) : null;

    /// <summary>A time zone's status-bar name: UTC for the UTC zone, else its id plus offset.</summary>
    public static string ZoneName(TimeZoneInfo zone, DateTimeOffset at)
    {
        ArgumentNullException.ThrowIfNull(zone);
        var offset = zone.GetUtcOffset(at);
        // "UTC" appears only for a zero offset on one of these ids. Any other zone shows its id
        // and offset, so Europe/Berlin in summer gives "Europe/Berlin (UTC+02:00)". For a negative
        // offset, Hours and Minutes are both negative, so each takes Math.Abs and the sign comes
        // from U+2212: −3:30 reads "UTC−03:30".
        return offset == TimeSpan.Zero && zone.Id is "UTC" or "Etc/UTC" or "Coordinated Universal Time"
            ? "UTC" : FormattableString.Invariant($"{zone.Id} (UTC{(offset < TimeSpan.Zero ? "\u2212" : "+")}{Math.Abs(offset.Hours):00}:{Math.Abs(offset.Minutes):00})");
    }
}
