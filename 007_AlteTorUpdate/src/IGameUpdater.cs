namespace AlteTor.Update;

/// <summary>
/// Whether this copy of the game can update itself. Anything but Supported names a reason the
/// launcher shows — never an error.
/// </summary>
public enum UpdateSupport
{
    /// <summary>
    /// The only value under which PackageUpdater checks or relaunches; any other makes those calls
    /// throw InvalidOperationException.
    /// </summary>
    Supported,

    /// <summary>No key to verify a package with: a development build does not update itself.</summary>
    DevelopmentBuild,

    /// <summary>Not started by an installed bootstrapper of this channel.</summary>
    NotInstalled,

    /// <summary>The installation cannot be written: updating it is reinstalling.</summary>
    ReadOnlyInstall,

    /// <summary>A platform this copy knows no update for.</summary>
    UnknownPlatform,
}

/// <summary>
/// The game client's own updater: check, download and install, then hand the next
/// launch over to the installed bootstrapper.
/// </summary>
public interface IGameUpdater
{
    /// <summary>
    /// Fixed for the updater's lifetime in PackageUpdater: it is decided once, at construction.
    /// </summary>
    UpdateSupport Support { get; }

    /// <summary>
    /// The newest package the feed offers for this one, or none if it offers none newer than
    /// the running version. The package is not fetched until the pending update's
    /// download.
    /// </summary>
    Task<IPendingUpdate?> CheckAsync(CancellationToken cancel);

    /// <summary>
    /// The installed bootstrapper gives the next launch — the new version — and this
    /// process closes, so the restart is built into the flow rather than asked for as a second click.
    /// </summary>
    Task RelaunchAsync(string version, CancellationToken cancel);
}

/// <summary>One version the feed has announced: download and install it.</summary>
public interface IPendingUpdate
{
    string Version { get; }

    /// <summary>The notes the release carries; the screen decides how they show.</summary>
    string? Notes { get; }

    /// <summary>
    /// May be repeated after a failure. When the version is already installed, progress reports the
    /// full size at once and nothing is fetched.
    /// </summary>
    Task DownloadAsync(Action<DownloadProgress> progress, CancellationToken cancel);

    /// <summary>
    /// Verification first and extraction after it: a bad archive never reaches
    /// versions\. The running copy stays the one that runs until the relaunch.
    /// </summary>
    Task InstallAsync(CancellationToken cancel);
}

/// <summary>Where an update failed.</summary>
public enum UpdateFailure
{
    /// <summary>The feed or the manifest could not be fetched or their evidence does not hold.</summary>
    Check,

    Download,
    Install,
    Restart,
    DiskSpace,

    /// <summary>The update cannot be done by this installation: uninstall and reinstall.</summary>
    Reinstall,

    StartFailed,
}

/// <summary>Where an update is, as the update screen shows it.</summary>
public enum UpdatePhase
{
    Idle,
    Checking,
    UpToDate,
    Downloading,
    Ready,
    Installing,
    Restarting,
    Unavailable,
    Failed,
    Unsupported,
}
