using AlteTor.Localization;
using AlteTor.Update;

namespace AlteTor.App.Updates;

/// <summary>
/// The activity overlay for a required update. Reads only; the ClientUpdater
/// remains the single authority, so a state is never computed twice.
/// </summary>
/// <param name="OffersDownloadPage">True where the update cannot be applied
/// in place and the download page is the way forward.</param>
/// <param name="CanReport">True on failures only.</param>
public sealed record UpdateOverlay(
    Msg Status,
    Msg? Target = null,
    int? Percent = null,
    bool Busy = false,
    bool CanRetry = false,
    bool OffersDownloadPage = false,
    bool CanReport = false);

/// <summary>The persistent banner text during a scheduled window.</summary>
public sealed record UpdateBanner(
    Msg Text,
    Msg Indicator,
    string Version,
    bool CanInstallNow,
    bool LastMinute = false);

/// <summary>
/// Pure presentation for the update UI —
/// the whole mapping lives here, host-testable; the overlays are dumb.
/// </summary>
public static class UpdateNotice
{
    /// <summary>Time before enforcement that counts as the last minute.</summary>
    public static readonly TimeSpan LastMinute = TimeSpan.FromMinutes(1);

    /// <summary>The activity overlay for the current machine state, or null
    /// when no mandatory update with a required version is pending.</summary>
    public static UpdateOverlay? Overlay(ClientUpdater updates)
    {
        ArgumentNullException.ThrowIfNull(updates);
        // Only a mandatory update with a known required version takes over the screen; everything
        // else returns null and is left to the banner.
        if (!updates.Mandatory.Value || updates.RequiredVersion.Value is not { } required)
        {
            return null;
        }

        var target = updates.TargetVersion.Value is { } version
            ? (Msg?)L.Update.Overlay.TargetVersion(version)
            : null;

        switch (updates.Phase.Value)
        {
            case UpdatePhase.Unsupported:
                // Only a development build gets the dev-build copy without a download page;
                // every other support value points to the download page.
                return updates.Support is UpdateSupport.DevelopmentBuild
                    ? new UpdateOverlay(L.Update.Overlay.DevBuild(required), null, null,
                        Busy: false, CanRetry: false, OffersDownloadPage: false, CanReport: false)
                    : new UpdateOverlay(L.Update.Overlay.CannotUpdateHere(required), null, null,
                        Busy: false, CanRetry: false, OffersDownloadPage: true, CanReport: false);
            case UpdatePhase.Downloading:
                var progress = updates.Progress.Value;
                // A zero or unknown total gives no meaningful percentage, so the unknown-size copy
                // is shown and Percent stays null.
                var status = progress is { Total: > 0 }
                    ? L.Update.Overlay.Downloading(
                        progress.Percent.ToString(System.Globalization.CultureInfo.InvariantCulture))
                    : L.Update.Overlay.DownloadingUnknown;
                return new UpdateOverlay(status, target,
                    progress is { Total: > 0 } ? progress.Percent : null, Busy: true,
                    CanRetry: false, OffersDownloadPage: false, CanReport: false);
            case UpdatePhase.Ready:
            case UpdatePhase.Installing:
                // Ready and installing share one installing message and both count as busy.
                return Working(L.Update.Overlay.Installing, target);
            case UpdatePhase.Restarting:
                return Working(L.Update.Overlay.Restarting, target);
            case UpdatePhase.Unavailable:
                return new UpdateOverlay(L.Update.Overlay.Unavailable, target, null,
                    Busy: false, CanRetry: true, OffersDownloadPage: false, CanReport: false);
            case UpdatePhase.Failed:
                // Every failure goes through here, which is the only path that sets CanReport.
                return Failed(updates, target, required);
            // Any other phase, including one added later, shows the busy checking state rather
            // than no overlay.
            default:
                return Working(L.Update.Overlay.Checking, target);
        }
    }

    /// <summary>The scheduled-window banner, or null outside one (a
    /// mandatory update included — its outcome is the overlay).
    /// <paramref name="now"/> anchors the countdown to the same instant the
    /// app used to arm the window.</summary>
    public static UpdateBanner? Banner(ClientUpdater updates, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(updates);
        if (updates.Mandatory.Value || updates.Scheduled.Value is not { } schedule)
        {
            return null;
        }

        var version = schedule.Version;
        // Install-now is offered only when support is exactly Supported.
        var canInstall = updates.Support == UpdateSupport.Supported;
        // Negative once the enforcement time has passed, which still counts as the last minute.
        // For example, 30 seconds left is at most one minute, so it is the last minute.
        var remaining = schedule.EnforceAt - now;
        var lastMinute = remaining <= LastMinute;

        // The indicator uses the same duration format as the banner text.
        var indicator = lastMinute
            ? L.Update.Indicator.LastMinute
            : L.Update.Indicator.Scheduled(UpdateCountdown.Format(remaining));

        // Ready shows the ready copy even inside the last minute; only the default arm
        // switches to the last-minute text.
        var text = updates.Phase.Value switch
        {
            // When the download estimate overruns the deadline the late copy
            // is shown; the indicator keeps the regular countdown either way.
            UpdatePhase.Downloading =>
                updates.Progress.Value?.Remaining is { } eta
                    ? eta > remaining
                        ? L.Update.Banner.DownloadingLate(version,
                            UpdateCountdown.Format(remaining), UpdateCountdown.Format(eta))
                        : L.Update.Banner.DownloadingEstimate(version,
                            UpdateCountdown.Format(eta))
                    : L.Update.Banner.Downloading(version),
            UpdatePhase.Ready => L.Update.Banner.Ready(version),
            _ => lastMinute
                ? L.Update.Banner.LastMinute(version)
                : L.Update.Banner.Scheduled(version,
                    UpdateCountdown.Format(remaining)),
        };
        return new UpdateBanner(text, indicator, version, canInstall, lastMinute);
    }

    /// <summary>True when there was no banner before, or when
    /// <paramref name="now"/> has just crossed into the last minute — the
    /// announce-once moment (§14.6.4).</summary>
    public static bool Announces(UpdateBanner? before, UpdateBanner now)
    {
        ArgumentNullException.ThrowIfNull(now);
        // Staying inside the last minute does not announce again; only the first banner or the
        // crossing into it does.
        return before is null || (now.LastMinute && !before.LastMinute);
    }

    private static UpdateOverlay Working(Msg status, Msg? target) =>
        new(status, target, null, Busy: true, CanRetry: false,
            OffersDownloadPage: false, CanReport: false);

    private static UpdateOverlay Failed(ClientUpdater updates, Msg? target, string required) =>
        FailureOf(updates, target, required) with { CanReport = true };

    private static UpdateOverlay FailureOf(ClientUpdater updates, Msg? target, string required)
    {
        switch (updates.Failure.Value)
        {
            case UpdateFailure.Check:
                return Retry(L.Update.Overlay.Failed.Check, target);
            case UpdateFailure.Download:
                return Retry(L.Update.Overlay.Failed.Download, target);
            case UpdateFailure.Restart:
                return Retry(L.Update.Overlay.Failed.Restart, target);
            case UpdateFailure.DiskSpace:
                // An unknown shortfall falls back to 1 MB so the message still names an amount.
                return Retry(L.Update.Overlay.Failed.DiskSpace(
                    updates.MissingMegabytes.Value ?? 1), target);
            case UpdateFailure.Reinstall:
                return new UpdateOverlay(L.Update.Overlay.Failed.Reinstall, target,
                    null, Busy: false, CanRetry: false,
                    OffersDownloadPage: true, CanReport: false);
            // The application start failure drops the target version and offers both retry and the
            // download page.
            case UpdateFailure.StartFailed:
                return new UpdateOverlay(L.Update.Overlay.Failed.StartFailed(required),
                    null, null, Busy: false, CanRetry: true,
                    OffersDownloadPage: true, CanReport: false);
            default:
                return Retry(L.Update.Overlay.Failed.Install, target);
        }
    }

    private static UpdateOverlay Retry(Msg status, Msg? target) =>
        new(status, target, null, Busy: false, CanRetry: true,
            OffersDownloadPage: false, CanReport: false);
}
