using AlteTor.Api.Updates;
using AlteTor.Core.Logging;
using AlteTor.UpdateKit;

namespace AlteTor.Update;

/// <summary>
/// The package updater. Checks the feed for what is newer than what is installed,
/// downloads the archive into <c>Downloads\</c> and verifies it — manifest,
/// signature, feed agreement, bootstrapper, archive — then puts it in <c>versions\</c>, starts
/// the bootstrapper and closes the game. Starting a process and closing the game go
/// through <see cref="IUpdateHandOver"/>, so the updater runs under test without starting anything.
/// </summary>
public sealed class PackageUpdater : IGameUpdater
{
    const string LogCategory = "update";

    readonly PackageUpdaterOptions _options;
    /// <summary>
    /// Null when neither the channel nor the bootstrapper gives a usable key. Decide then never
    /// returns Supported, so Supported() never hands out a null key.
    /// </summary>
    readonly MinisignPublicKey? _key;
    readonly ManifestDownloader _manifests;
    readonly ArchiveDownloader _downloader;
    readonly DeltaDownloader _delta;

    public PackageUpdater(PackageUpdaterOptions options)
    {
        // Platform and Launch are left unchecked on purpose: a missing one becomes a Support value
        // rather than an error.
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(options.Api, "options.Api");
        ArgumentNullException.ThrowIfNull(options.Feed, "options.Feed");
        ArgumentNullException.ThrowIfNull(options.Channel, "options.Channel");
        ArgumentException.ThrowIfNullOrEmpty(options.RunningVersion, "options.RunningVersion");
        ArgumentNullException.ThrowIfNull(options.HandOver, "options.HandOver");
        ArgumentNullException.ThrowIfNull(options.Time, "options.Time");
        ArgumentNullException.ThrowIfNull(options.Log, "options.Log");

        _options = options;
        // The key is the channel's; a channel without one takes the key the bootstrapper passed on.
        _key = options.Channel.Key ?? DrillKey(options.Launch?.UpdateKey, options.Log);
        _manifests = new ManifestDownloader(options.Api, options.Time);
        _downloader = new ArchiveDownloader(options.Api, options.Time, options.Disk, options.OpenPartial);
        _delta = new DeltaDownloader(options.Api, options.Time, options.Disk,
            options.OpenPartial, 196608);
        // Decided once, so the write probe runs only at construction. Permissions that change
        // later are not seen.
        Support = Decide(options, _key);
        Layout = options.Launch is { } launch ? new InstallLayout(launch.InstallRoot) : null;
    }

    public UpdateSupport Support { get; }
    public InstallLayout? Layout { get; }

    public async Task<IPendingUpdate?> CheckAsync(CancellationToken cancel)
    {
        // Throws InvalidOperationException on an unsupported copy; the check does not quietly
        // return null there.
        var (platform, _, _) = Supported();
        var offer = await _options.Feed.LatestAsync(
            platform.Target, platform.Arch, _options.RunningVersion, cancel)
            .ConfigureAwait(false);
        if (offer is null)
        {
            return null;
        }
        // An offer of the same version, an older one or one that is not a version gives no pending
        // update, only a warning.
        if (!PackageVersion.IsValid(offer.Version) || !PackageVersion.IsNewer(offer.Version, _options.RunningVersion))
        {
            _options.Log.Warning(LogCategory,
                $"The feed offered {offer.Version}, which is not newer than {_options.RunningVersion}.");
            return null;
        }
        _options.Log.Info(LogCategory, $"Version {offer.Version} is available.");
        return new PendingPackage(this, offer);
    }

    public Task RelaunchAsync(string version, CancellationToken cancel)
    {
        var (platform, launch, key) = Supported();
        if (!PackageVersion.IsValid(version))
        {
            throw new ArgumentException($"'{version}' is not a version.", nameof(version));
        }
        var command = new BootstrapCommand(
            version,
            Environment.ProcessId,
            Relaunch: true,
            launch.InstallRoot,
            // The key is the channel's, which the bootstrapper already has inside it — only a
            // drilled one needs telling it.
            _options.Channel.Key is null ? key.Line : null,
            launch.DisplayDriver);
        // Starting the bootstrapper comes before closing. If the start throws, CloseGame is never
        // reached and the running game stays up.
        _options.Log.Info(LogCategory, $"Handing {version} over to the bootstrapper {launch.Bootstrapper}.");
        _options.HandOver.StartBootstrapper(launch.Bootstrapper, command.ToArguments());
        // Closing the game is how the restart is built into the flow — the bootstrapper
        // is told this process and waits for it to go.
        _options.HandOver.CloseGame();
        return Task.CompletedTask;
    }

    private (UpdatePlatform, GameArguments, MinisignPublicKey) Supported()
    {
        if (Support is not UpdateSupport.Supported)
        {
            throw new InvalidOperationException($"This copy cannot update itself: {Support}.");
        }
        // The null-forgiving operators hold because Decide returns Supported only after Platform,
        // Launch and the key have all proved non-null.
        return (_options.Platform!, _options.Launch!, _key!);
    }

    private static UpdateSupport Decide(PackageUpdaterOptions options, MinisignPublicKey? key)
    {
        if (options.Platform is null)
        {
            return UpdateSupport.UnknownPlatform;
        }
        var launch = options.Launch;
        if (launch is null)
        {
            // No launch arguments: a build whose channel carries a key is a release not started by
            // its bootstrapper, and one without a key is a development build.
            return options.Channel.Key is null ? UpdateSupport.DevelopmentBuild : UpdateSupport.NotInstalled;
        }
        if (key is null)
        {
            return UpdateSupport.DevelopmentBuild;
        }
        if (launch.Channel != options.Channel.Name)
        {
            options.Log.Warning(LogCategory,
                $"A {launch.Channel} bootstrapper started this {options.Channel.Name} build: no self-update.");
            return UpdateSupport.NotInstalled;
        }
        // The caller can replace the disk probe through options.CanWrite.
        return (options.CanWrite ?? CanWrite)(launch.InstallRoot) ? UpdateSupport.Supported : UpdateSupport.ReadOnlyInstall;
    }

    private static MinisignPublicKey? DrillKey(string? line, ClientLog log)
    {
        if (line is null)
        {
            return null;
        }
        try
        {
            // Only a FormatException counts as a bad key. Any other exception leaves the
            // constructor.
            return MinisignPublicKey.Parse(line);
        }
        catch (FormatException error)
        {
            log.Warning(LogCategory, "The bootstrapper passed on a key that is not one.", error);
            return null;
        }
    }

    private static bool CanWrite(string root)
    {
        try
        {
            var layout = new InstallLayout(root);
            Directory.CreateDirectory(layout.Downloads);
            // The process id in the name keeps two running copies from colliding on one probe
            // file. DeleteOnClose removes it on dispose, but Downloads\ itself stays created.
            using var _ = new FileStream(
                Path.Combine(layout.Downloads, $".write-check-{Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture)}"),
                FileMode.Create, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose);
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// The manifest named by the feed offer, downloaded and verified against the key,
    /// and only then used: it must meet the expected channel, platform and version, its version
    /// must be the one offered, and its bootstrapper requirement must be met.
    /// </summary>
    private async Task<SignedManifest> FetchManifestAsync(GameUpdateOffer offer, CancellationToken cancel)
    {
        var (platform, launch, key) = Supported();
        var bytes = await _manifests.DownloadAsync(offer.ManifestUrl, cancel).ConfigureAwait(false);
        // The signature is checked before any field of the manifest is trusted.
        var package = SignedManifest.Read(bytes, offer.ManifestSignature, key);
        var manifest = package.Manifest;

        new PackageExpectation(_options.Channel.Name, platform, _options.RunningVersion).Check(manifest);

        if (manifest.Version != offer.Version)
        {
            throw new PackageRejectedException(PackageProblem.WrongVersion,
                $"The feed offered {offer.Version} but the manifest is {manifest.Version}.");
        }

        // An installed bootstrapper older than the manifest asks for is no reason to refuse the
        // version where the platform allows replacing it and the package brings one new enough;
        // otherwise the version goes to the installer.
        var bringsItsBootstrapper = BootstrapperReplacement.IsPossibleOn(platform.Target)
            && (manifest.Bootstrap?.Version ?? 0) >= manifest.MinBootstrap;
        if (manifest.MinBootstrap > launch.BootstrapVersion && !bringsItsBootstrapper)
        {
            throw new BootstrapperTooOldException(
                $"Version {manifest.Version} needs bootstrapper {manifest.MinBootstrap}; this one is {launch.BootstrapVersion}.");
        }
        _options.Log.Info(LogCategory, $"The manifest of {manifest.Version} is verified.");
        return package;
    }

    /// <summary>
    /// One version, found and announced by the feed: the manifest is fetched and verified
    /// when the download asks for it and then acted on, and what lay in Downloads from an
    /// earlier attempt or in versions\ from an interrupted install is taken into account.
    /// </summary>
    sealed class PendingPackage : IPendingUpdate
    {
        readonly PackageUpdater _owner;
        readonly GameUpdateOffer _offer;
        /// <summary>
        /// Set with ??=, so a retried download reuses the manifest and fetches and verifies it only
        /// once per pending update.
        /// </summary>
        SignedManifest? _package; // Known once the download works out what it has to get.
        DeltaDownload? _delta;    // What the download could take on, for InstallAsync to act on.

        public PendingPackage(PackageUpdater owner, GameUpdateOffer offer)
        {
            _owner = owner;
            _offer = offer;
        }

        public string Version => _offer.Version;
        public string? Notes => _offer.Notes;

        InstallLayout Layout => _owner.Layout!;
        ClientLog Log => _owner._options.Log;

        public async Task DownloadAsync(Action<DownloadProgress> progress, CancellationToken cancel)
        {
            ArgumentNullException.ThrowIfNull(progress);
            _package ??= await _owner.FetchManifestAsync(_offer, cancel).ConfigureAwait(false);
            // Cleared on every attempt so that a diff from an earlier call is not acted on after a
            // whole-archive download.
            _delta = null;
            var archive = _package.Manifest.Archive;

            // An install that was interrupted after it moved the version in: downloading or
            // extracting something already installed would bring nothing but another copy of it.
            if (File.Exists(Layout.CompleteMarker(Version)))
            {
                progress(new DownloadProgress(archive.Size, archive.Size, TimeSpan.Zero));
                return;
            }

            if (await TryDeltaAsync(progress, cancel).ConfigureAwait(false))
            {
                return;
            }

            await _owner._downloader.DownloadAsync(
                    _package.Manifest, Layout.PartialDownload(Version, archive.Sha256), progress, cancel)
                .ConfigureAwait(false);
            Log.Info(LogCategory, $"The archive of {Version} is downloaded and checked.");
        }

        public async Task InstallAsync(CancellationToken cancel)
        {
            // InstallAsync is only valid after DownloadAsync has fetched the manifest.
            var package = _package
                ?? throw new InvalidOperationException("The package is installed after its download.");
            var owner = _owner;
            // A null lock means it could not be had within LockTimeout; that becomes an
            // IOException.
            using var held = await InstallLock.AcquireAsync(
                    Layout, owner._options.Time, owner._options.LockTimeout, cancel)
                .ConfigureAwait(false)
                ?? throw new IOException("Another update holds install.lock.");

            var archive = package.Manifest.Archive;
            var partial = Layout.PartialDownload(Version, archive.Sha256);
            var release = new ReleaseNotes(Version, _offer.Notes ?? "", _offer.PublishedAt);
            try
            {
                // Assembly is synchronous work, so it is moved off the caller's thread.
                await Task.Run(() => Assemble(package, partial, release, cancel), cancel).ConfigureAwait(false);
            }
            catch (PackageRejectedException error)
            {
                // A rejected archive is downloaded anew on the next attempt; where the files were
                // fetched by range, the rest is settled on the whole archive.
                File.Delete(partial);
                if (_delta is not null)
                {
                    Log.Warning(LogCategory,
                        $"Version {Version} could not be installed from the files that changed: the whole archive is next.", error);
                    SettleOnTheWholeArchive(error.Message);
                }
                throw;
            }
            // A finished install has no further use for the archive in Downloads\,
            // nor for the state that settles a diff.
            File.Delete(partial);
            // Forget swallows I/O and access errors, so leftovers never fail an install that has
            // finished.
            Forget(Layout.DeltaDownload(Version, archive.Sha256), true);
            Forget(Layout.FullOnlyMarker(Version, archive.Sha256), false);
            Log.Info(LogCategory, $"Version {Version} is installed.");
        }

        /// <summary>
        /// Whether the download can take on only the files that changed. Not tried where a
        /// whole archive is already being downloaded or the whole archive has been settled on; every
        /// refusal falls back to the whole archive, and files fetched by range that are not the
        /// manifest's settle the rest on it.
        /// </summary>
        private async Task<bool> TryDeltaAsync(Action<DownloadProgress> progress, CancellationToken cancel)
        {
            var manifest = _package!.Manifest;
            var sha256 = manifest.Archive.Sha256;
            // An existing partial means a whole-archive download has begun and is resumed rather
            // than mixed with a diff. The marker means the diff was already ruled out for this
            // archive.
            if (File.Exists(Layout.PartialDownload(Version, sha256))
                || File.Exists(Layout.FullOnlyMarker(Version, sha256)))
            {
                return false;
            }
            try
            {
                // The diff is taken against the running version's folder.
                _delta = await _owner._delta.DownloadAsync(
                        manifest, Layout, Layout.VersionFolder(_owner._options.RunningVersion),
                        progress, cancel)
                    .ConfigureAwait(false);
            }
            catch (DeltaUnavailableException error)
            {
                Log.Info(LogCategory, $"Downloading the whole archive of {Version}: {error.Message}");
                return false;
            }
            catch (PackageRejectedException error)
            {
                Log.Warning(LogCategory,
                    $"The files fetched by range are not the manifest's: downloading the whole archive of {Version}.", error);
                SettleOnTheWholeArchive(error.Message);
                return false;
            }

            Log.Info(LogCategory,
                $"Version {Version}: only the files that changed are downloaded and checked " +
                $"({_delta.FetchedBytes} bytes, besides the archive's directory, of the archive's {_delta.ArchiveBytes}).");
            return true;
        }

        /// <summary>
        /// Whichever way the files are gathered — whole archive or only what changed — what comes out
        /// is checked against the manifest before versions\ holds it.
        /// </summary>
        private void Assemble(
            SignedManifest package, string partial, ReleaseNotes release, CancellationToken cancel)
        {
            var owner = _owner;
            var disk = owner._options.Disk;
            // Read once so both branches act on the same value.
            var delta = _delta;
            if (delta is not null)
            {
                new VersionAssembler(Layout, disk).Assemble(
                    package, delta.Reused, delta.Staged, release, cancel);
            }
            else
            {
                new VersionExtractor(Layout, disk).Extract(package, partial, release, cancel);
            }
        }

        /// <summary>
        /// Settles the rest on the whole archive: the files fetched by range are dropped and
        /// the decision is stored in Downloads\, so that no later attempt at this archive tries the
        /// diff again.
        /// </summary>
        private void SettleOnTheWholeArchive(string why)
        {
            var sha256 = _package!.Manifest.Archive.Sha256;
            // The fetched files go first. If writing the marker then fails, it is only logged, and
            // a later attempt may try the diff again.
            Forget(Layout.DeltaDownload(Version, sha256), true);
            try
            {
                Directory.CreateDirectory(Layout.Downloads);
                File.WriteAllText(Layout.FullOnlyMarker(Version, sha256), why);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                Log.Warning(LogCategory,
                    "The note to download the whole archive is not written.", error);
            }
        }

        private static void Forget(string path, bool recursive)
        {
            try
            {
                if (recursive)
                {
                    if (Directory.Exists(path))
                    {
                        Directory.Delete(path, true);
                    }
                }
                else
                {
                    File.Delete(path);
                }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // Leaving a download behind decides nothing.
            }
        }
    }
}
