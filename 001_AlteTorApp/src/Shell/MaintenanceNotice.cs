using AlteTor.Core;
using AlteTor.Localization;

namespace AlteTor.App.Shell;

/// The player-facing face of <see cref="MaintenanceWindow"/>: the thin strip across the top of every
/// screen while an outage is scheduled, and the whole-screen notice once it begins. Both come out of
/// the clock's own view of maintenance (<see cref="UniverseClock.Maintenance"/>).
public static class MaintenanceNotice
{
    /// The banner's lead-in: how far ahead of its start an outage is announced.
    public static readonly TimeSpan BannerLead = TimeSpan.FromHours(24);

    /// What the top strip says right now, or nothing. Shown from <see cref="BannerLead"/> ahead of
    /// the start until the outage begins; once it is under way the whole-screen notice takes over.
    public static MaintenanceBanner? Banner(UniverseClock clock, DateTimeOffset now, Localizer localizer)
    {
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(localizer);

        // Only a window that has not started gets a strip, and even then not while the clock
        // already reports maintenance.
        if (clock.Maintenance is not { Started: false } window || clock.UnderMaintenance)
            return null;

        var until = window.StartsAt - now;
        if (until > BannerLead)
            return null; // announced, but not within the lead-in worth spending screen on.

        // A start time already past on an unstarted window reads as "starting" rather than a zero
        // or negative countdown.
        var text = until > TimeSpan.Zero
            ? L.Maintenance.Banner.Countdown(localizer.Text(Duration(until)))
            : L.Maintenance.Banner.Starting;

        return new MaintenanceBanner(window.Id, window.StartsAt, text, window.MessageIn(localizer.Locale));
    }

    /// What the whole-screen notice says, or nothing. It stands while the clock reports the outage as
    /// running; when the window has started it says when it is expected to end.
    public static MaintenanceScreen? Screen(UniverseClock clock, string locale)
    {
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(locale);

        if (!clock.UnderMaintenance)
            return null;

        var window = clock.Maintenance;
        // Maintenance with no started window gets the plain title, with no end time or message.
        return window is { Started: true }
            ? new MaintenanceScreen(L.Maintenance.Screen.Until(window.ExpectedEndAt), window.ExpectedEndAt, window.MessageIn(locale))
            : new MaintenanceScreen(L.Maintenance.Screen.Title, null, null);
    }

    /// A span for display: whole seconds below a minute, then minutes, then hours and minutes.
    /// Rounded *up*, so a countdown never reads less time than is actually left.
    public static Msg Duration(TimeSpan left)
    {
        // A negative span clamps to 0; 0.2 s reads 1 second.
        var seconds = (long)Math.Ceiling(Math.Max(0d, left.TotalSeconds));
        if (seconds < 60)
            return L.Maintenance.Duration.Seconds(seconds);

        // Rounds up to whole minutes, so 61 s reads 2 minutes; 3 599 s becomes 60 minutes and so
        // shows as 1 hour 0 minutes.
        var minutes = (seconds + 59) / 60;
        return minutes < 60
            ? L.Maintenance.Duration.Minutes(minutes)
            : L.Maintenance.Duration.Hours(minutes / 60, minutes % 60);
    }
}

/// Which banner a client has been told to put away: hiding it means *that one*, not
/// "no outage" — a rescheduled outage has a new window identity or start, so it comes back.
public sealed class MaintenanceBannerFold
{
    private (string WindowId, DateTimeOffset StartsAt)? _hidden;

    public bool Shows(MaintenanceBanner? banner) =>
        banner is { } b && _hidden != (b.WindowId, b.StartsAt);

    public void Collapse(MaintenanceBanner banner)
    {
        ArgumentNullException.ThrowIfNull(banner);
        // Only one dismissal is remembered; collapsing another banner replaces it.
        _hidden = (banner.WindowId, banner.StartsAt);
    }
}
