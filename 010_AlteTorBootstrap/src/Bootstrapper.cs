using AlteTor.UpdateKit;

namespace AlteTor.Bootstrap;

/// <summary>Everything the bootstrapper does around version folders: apply, launch, react.</summary>
public sealed class Bootstrapper
{
    /// <summary>How long to wait for the Hello after the image appears.</summary>
    public static readonly TimeSpan HelloTimeout = TimeSpan.FromSeconds(90);

    /// <summary>For how long a second launch retries to send focus when it finds a pipe but the receiver is not listening yet.</summary>
    public static readonly TimeSpan FocusRetry = TimeSpan.FromSeconds(60);

    /// <summary>One round trip to the instance pipe: the receiver answers at once with Ok.</summary>
    public static readonly TimeSpan FocusProbe = TimeSpan.FromMilliseconds(250);

    /// <summary>How long to wait for the previous game to exit before asking again.</summary>
    public static readonly TimeSpan CloseWait = TimeSpan.FromSeconds(30);

    private readonly BootstrapEnvironment _env;
    private readonly InstallLayout _layout;
    private readonly PointerSwitch _pointer;

    public Bootstrapper(BootstrapEnvironment environment)
    {
        ArgumentNullException.ThrowIfNull(environment);
        _env = environment;
        _layout = environment.Layout;
        _pointer = new PointerSwitch(_layout, environment.Time, environment.Files);
    }

    /// <summary>Start the game: apply a bundled update, start the current version, rollback on failure.</summary>
    public async Task<int> StartAsync(CancellationToken cancel)
    {
        // The last self-update left the old executable to the next start.
        BootstrapperReplacement.CleanUp(_env.Executable, _env.Files);

        // A second click while the game is open brings it forward and ends here, without
        // touching the lock: the open game keeps it.
        if (await FocusRunningGameAsync(TimeSpan.Zero, cancel).ConfigureAwait(false))
        {
            _env.Log("The game is already running: focus sent.");
            return 0;
        }

        // The lock is released only when StartAsync returns, so it stays held while LaunchAsync
        // waits for the game's Hello.
        using var held = InstallLock.TryAcquire(_layout);
        if (held is null)
        {
            // Another launch is applying or starting. Its own game may not be up yet, so this
            // launch waits for it and sends focus instead of reporting a failure: a player
            // double-clicking the icon gets the window they were looking for.
            _env.Log("Another launch holds install.lock: waiting for its game to bring it forward.");
            // The result is ignored: whether or not focus arrives within FocusRetry, this launch
            // ends with 0.
            await FocusRunningGameAsync(FocusRetry, cancel).ConfigureAwait(false);
            return 0;
        }

        if (_env.Payload is string payload)
        {
            // A missing quarantine remover becomes a no-op.
            BundledVersions.Seed(payload, _layout, _env.Key, _env.Files, _env.Time, _env.RemoveQuarantine ?? (_ => { }), _env.Log);
        }

        var pointer = _pointer.Read();
        if (pointer is null)
        {
            _env.Log("No complete version is installed.");
            // No readable pointer is reported as damage.
            return GiveUp(damaged: true);
        }

        // The one shape to undo here is already in the current pointer: the previous game died
        // between its launch and its Hello (a few seconds), killed by the OS with the version
        // still on trial. Everything else the pointer may have
        // been left in is undone at the moment the game is observed working.
        string? updatedFrom = null;
        var marked = _pointer.CompleteVersions();
        // Only the first complete version is considered, and only if it is newer than the one the
        // pointer names.
        if (marked.Count > 0 && PackageVersion.IsNewer(marked[0], pointer.Version))
        {
            _env.Log($"Version {marked[0]} is complete but was never applied: applying it.");
            if (TryApply(marked[0]))
            {
                updatedFrom = pointer.Version;
                // If the pointer cannot be read after the switch, the pre-apply pointer is
                // launched, while updatedFrom is already set.
                pointer = _pointer.Read() ?? pointer;
            }
        }

        return await LaunchAsync(pointer, updatedFrom, cancel).ConfigureAwait(false);
    }

    /// <summary>Apply an extracted update, optionally relaunching if the current version broke.</summary>
    public async Task<int> ApplyAsync(string version, int? waitFor, bool relaunch, CancellationToken cancel)
    {
        ArgumentException.ThrowIfNullOrEmpty(version);

        if (waitFor is { } pid)
        {
            // Asks again every CloseWait, 30 s, until the process exits or the player chooses
            // Later.
            while (!await _env.Processes.WaitForExitAsync(pid, CloseWait, cancel).ConfigureAwait(false))
            {
                var strings = Strings();
                if (!_env.Dialogs.Ask(_env.Channel.ProductName, strings.CloseGame, strings.KeepWaiting, strings.Wait, strings.Later))
                {
                    _env.Log($"The player chose to apply {version} later.");
                    return 0;
                }
            }
        }

        // Waits up to CloseWait for the lock; null after that means another launch kept it the
        // whole time.
        using var held = await InstallLock.AcquireAsync(_layout, _env.Time, CloseWait, cancel).ConfigureAwait(false);
        if (held is null)
        {
            _env.Log("install.lock stayed held: another launch is applying or starting.");
            return 0;
        }

        // Read before applying, so a relaunch can report which version the update came from.
        var previous = _pointer.Read();
        var applied = TryApply(version);

        var current = _pointer.Read();
        if (!relaunch)
        {
            // Without relaunch, the exit code reflects only the apply: 0 switched, 1 not.
            return applied ? 0 : 1;
        }
        if (current is null)
        {
            return GiveUp(damaged: true);
        }
        // UpdatedFrom is passed only when this call actually switched versions.
        return await LaunchAsync(current, applied ? previous?.Version : null, cancel).ConfigureAwait(false);
    }

    /// <summary>Switch to <paramref name="version"/> if it is complete. False leaves the pointer alone.</summary>
    private bool TryApply(string version)
    {
        // No marker, no switch: an incomplete extraction never becomes current.
        if (!_env.Files.Exists(_layout.CompleteMarker(version)))
        {
            _env.Log($"Version {version} is not complete: nothing to apply.");
            return false;
        }

        PackageManifest installed;
        try
        {
            installed = InstalledVersion.ReadIntact(_layout, version, _env.Key);
        }
        catch (PackageRejectedException exception)
        {
            _env.Log($"Version {version} cannot be applied: {exception.Message}");
            // A rejected manifest loses its marker, so the next start does not try to apply it
            // again.
            Unmark(version);
            return false;
        }

        try
        {
            _pointer.Switch(version);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _env.Log($"The pointer could not be switched to {version}: {exception.Message}");
            // The marker stays, so the next StartAsync offers this version again.
            return false;
        }
        _env.Log($"Switched to {version}.");

        // The new version may ship a new bootstrapper (format 3 of the spec, 29).
        if (installed.Bootstrap is { } bootstrap
            && bootstrap.Version > _env.FormatVersion
            && BootstrapperReplacement.IsPossibleOn(_env.Target))
        {
            // Manifest paths use '/', turned into the platform separator before use.
            var candidate = Path.Combine(_layout.VersionFolder(version), bootstrap.Path.Replace('/', Path.DirectorySeparatorChar));
            var took = BootstrapperReplacement.Replace(_env.Executable, candidate, bootstrap, _env.Files);
            _env.Log(took
                ? $"Took the bootstrapper of format {bootstrap.Version}."
                : "The bootstrapper could not replace itself; the old one stays.");
        }
        return true;
    }

    /// <summary>What to start, with any field the failures settled upon.</summary>
    private sealed record NextStart(
        CurrentPointer Pointer,
        RenderingDriver Driver,
        string? UpdatedFrom = null,
        string? UpdateFailed = null,
        string? Repair = null,
        RenderingDriver? FallbackFrom = null);

    /// <summary>
    /// Start, observe, react. Bounded: each failing pair
    /// settles one decision and records one attempt, and the driver list is finite.
    ///
    /// The field names of the next launch do not outlive the launch that consumed them:
    /// hello.update_failed names the update of the launch where its token was exchanged, not
    /// the one the driver attempts carry (spec.md, 8).
    /// </summary>
    private async Task<int> LaunchAsync(CurrentPointer pointer, string? updatedFrom, CancellationToken cancel)
    {
        var records = LaunchRecords.Load(_layout, _env.Files);
        var drivers = RenderingDriver.For(_env.Target);
        var next = new NextStart(pointer, LaunchPolicy.FirstDriver(records, drivers), UpdatedFrom: updatedFrom);

        // Sixteen rounds cap the loop even if the policy keeps producing starts; running out ends
        // in the generic failure dialog, not the damaged one.
        for (var attempts = 0; attempts < 16; attempts++)
        {
            // What this iteration reads, assigned once: a retry below may draw a different Next.
            var failing = next.Pointer;
            var driver = next.Driver;
            string intended = failing.Version;
            PackageManifest installed;
            try
            {
                installed = InstalledVersion.ReadManifest(_layout, intended, _env.Key);
            }
            catch (PackageRejectedException exception)
            {
                // The one shape not applied after at least one Hello (spec.md, 4.2). Previous
                // has not been attempted with this driver, so the retry is legal.
                _env.Log($"Version {intended} is damaged: {exception.Message}");
                if (RepairOrNull(failing, CompletePrevious(failing), damaged: true) is not { } repair)
                {
                    return GiveUp(damaged: true);
                }
                next = repair;
                continue;
            }
            var versionFolder = _layout.VersionFolder(intended);
            var executable = Path.Combine(versionFolder, installed.Entry.Replace('/', Path.DirectorySeparatorChar));
            if (!_env.Files.Exists(executable))
            {
                _env.Log($"Version {intended} has no {installed.Entry}.");
                if (RepairOrNull(failing, CompletePrevious(failing), damaged: true) is not { } repair)
                {
                    return GiveUp(damaged: true);
                }
                next = repair;
                continue;
            }

            // Write the attempt before spawning: if this process dies in the window, the
            // version is already recorded and cannot be retried indefinitely.
            records.Attempted(intended, driver.Name);
            // A failed save is only logged, so on a read-only install the attempt count may not
            // persist.
            Save(records);

            // A new Hello name per round, so a round succeeds only on a Hello sent with its own
            // token.
            var token = _env.NewHelloName();
            var arguments = new GameArguments(
                InstallRoot: _layout.Root,
                Channel: _env.Channel.Name,
                Bootstrapper: _env.Executable,
                BootstrapVersion: _env.FormatVersion,
                Hello: token,
                UpdatedFrom: next.UpdatedFrom,
                UpdateFailed: next.UpdateFailed,
                Repair: next.Repair,
                DriverFallback: next.FallbackFrom?.Name,
                UpdateKey: _env.Channel.Key is null ? _env.Key?.Line : null,
                DisplayDriver: _env.DisplayDriver?.On(_env.Target));
            _env.Log($"Starting {intended} with {driver.Name}.");
            var outcome = await _env.Launcher.LaunchAsync(executable, arguments.ToCommandLine(driver), versionFolder, token, cancel).ConfigureAwait(false);
            if (outcome.Hello is { } hello)
            {
                _env.Log($"Hello from {intended} with {hello.Driver}.");
                // The driver is taken from the Hello, which may differ from the one asked for on
                // the command line.
                records.Helloed(intended, hello.Driver);

                // Nothing is removed before this (spec.md, 9.3): a file in use stays, and the
                // pass repeats at the next start whatever this process decides to do.
                var pruned = new Pruner(_layout, _env.Files).Prune(failing, records);
                if (pruned.Deleted.Count > 0)
                {
                    _env.Log("Pruned " + string.Join(", ", pruned.Deleted) + ".");
                }
                if (pruned.Skipped.Count > 0)
                {
                    _env.Log("Kept " + string.Join(", ", pruned.Skipped) + " for now: a file is in use.");
                }
                // Saved again to persist the Hello and whatever Prune changed in the records.
                Save(records);
                return 0;
            }

            _env.Log($"Version {intended} with {driver.Name} failed: {outcome.Failure}");
            var previous = CompletePrevious(failing);

            // First failure only: a failure with the first driver having helloed may be a
            // different shape of damage than the hash walk should have caught. With the first
            // driver, repair without it ever having helloed is not allowed: the version may
            // simply never have worked (spec.md, 4.2).
            if (records.Of(intended, driver.Name).Attempts == 1)
            {
                // Only the first failing attempt of this version and driver pays for a full file
                // check.
                var damages = InstalledVersion.Damaged(_layout, installed, true, cancel);
                if (damages is { Count: > 0 })
                {
                    _env.Log($"Version {intended} has damaged files: {string.Join(", ", damages)}.");
                    if (RepairOrNull(failing, previous, damaged: true) is not { } repair)
                    {
                        return GiveUp(damaged: true);
                    }
                    next = repair;
                    continue;
                }
            }

            // Rollback is possible only if a complete, different previous version exists.
            switch (LaunchPolicy.AfterFailure(records, failing, previous is not null, drivers, driver))
            {
                case LaunchDecision.Start moved:
                    // The with keeps UpdatedFrom, UpdateFailed and Repair, so the next driver
                    // reports the same update context; only Driver and FallbackFrom change.
                    next = next with { Driver = moved.Driver, FallbackFrom = moved.FallbackFrom };
                    break;

                case LaunchDecision.Rollback rolled:
                    _env.Log($"Version {rolled.FailedVersion} never started: back to {rolled.Version}.");
                    // The marker goes first, so a later StartAsync never picks the failed version
                    // up again as complete but unapplied.
                    Unmark(rolled.FailedVersion);
                    next = new NextStart(
                        SwitchTo(rolled.Version) ?? failing,
                        rolled.Driver,
                        UpdateFailed: rolled.FailedVersion);
                    break;

                case LaunchDecision.Repair repaired:
                    if (RepairOrNull(failing, repaired.Previous, damaged: false) is not { } repair)
                    {
                        return GiveUp(damaged: false);
                    }
                    next = repair;
                    break;
            }
        }
        return GiveUp(damaged: false);

        // Everything to start repairing failing with, or null for a dead end.
        NextStart? RepairOrNull(CurrentPointer failing, string? previous, bool damaged)
        {
            // A repair starts over with the first driver the records allow for the new version.
            return Repair(failing, previous, damaged) is { } moved
                ? new NextStart(moved, LaunchPolicy.FirstDriver(records, drivers), Repair: failing.Version)
                : null;
        }
    }

    /// <summary>The previous version if it is complete on disk, otherwise null.</summary>
    private string? CompletePrevious(CurrentPointer pointer)
    {
        var previous = pointer.Previous;
        // A previous equal to the current version counts as none, so a repair never switches onto
        // the version that failed.
        return previous is not null && previous != pointer.Version && _env.Files.Exists(_layout.CompleteMarker(previous))
            ? previous
            : null;
    }

    /// <summary>Switch from <paramref name="pointer"/> to <paramref name="previous"/>, or null for a dead end.</summary>
    private CurrentPointer? Repair(CurrentPointer pointer, string? previous, bool damaged)
    {
        if (previous is null)
        {
            return null;
        }
        _env.Log(damaged ? $"Repairing: {pointer.Version} is damaged, starting {previous}." : $"Every driver failed with {pointer.Version}: starting {previous}.");
        // The marker is removed before switching back, whether or not the switch succeeds.
        Unmark(pointer.Version);
        return SwitchTo(previous);
    }

    /// <summary>The verified pointer after switching, or null if the switch failed.</summary>
    private CurrentPointer? SwitchTo(string version)
    {
        try
        {
            _pointer.Switch(version);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A player-owned pointer may be read-only; give up with the launch error rather
            // than with a stack trace.
            _env.Log($"The pointer could not be switched to {version}: {exception.Message}");
        }
        // Read after the attempt either way, so a failed switch returns the pointer as it still is
        // on disk.
        return _pointer.Read();
    }

    /// <summary>Ask for a download and report failure to the console path.</summary>
    private int GiveUp(bool damaged)
    {
        var strings = Strings();
        // A true answer means the player chose to open the download page.
        if (_env.Dialogs.Ask(_env.Channel.ProductName, damaged ? strings.Damaged : strings.CannotStart, strings.OpenDownloadPageQuestion, strings.OpenDownloadPage, strings.Close))
        {
            _env.Urls.Open(_env.Channel.DownloadPage);
        }
        // Always 1, whatever the player chose.
        return 1;
    }

    private void Unmark(string version)
    {
        try
        {
            // Failure here is only logged.
            _env.Files.DeleteFile(_layout.CompleteMarker(version));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Nobody else reads markers (spec.md, 4.3): a stale one loses only its warning.
            _env.Log($"The marker of {version} could not be removed: {exception.Message}");
        }
    }

    private void Save(LaunchRecords records)
    {
        try
        {
            records.Save(_layout, _env.Files);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _env.Log("launches.json could not be written: " + exception.Message);
        }
    }

    /// <summary>If a game is running, send it <c>focus</c> and return true: the player asked only for a window.</summary>
    private async Task<bool> FocusRunningGameAsync(TimeSpan retryFor, CancellationToken cancel)
    {
        // With TimeSpan.Zero the deadline is already reached after the first probe, so there is
        // one try and no delay.
        var deadline = _env.Time.GetUtcNow() + retryFor;
        while (true)
        {
            // Settings are reloaded on every round, so a pipe name written after the first round
            // is still found.
            var pipe = BootstrapSettings.Load(_layout, _env.Files).InstancePipe;
            if (pipe is not null && await _env.Focus.FocusAsync(pipe, FocusProbe, cancel).ConfigureAwait(false))
            {
                return true;
            }
            if (_env.Time.GetUtcNow() >= deadline)
            {
                return false;
            }
            // Each round costs up to FocusProbe plus this delay, 250 + 500 ms, so FocusRetry of 60
            // s gives about 80 probes.
            await Task.Delay(TimeSpan.FromMilliseconds(500), _env.Time, cancel).ConfigureAwait(false);
        }
    }

    private BootstrapStrings Strings() =>
        BootstrapLanguage.Strings(BootstrapLanguage.Pick(BootstrapSettings.Load(_layout, _env.Files).Locale, _env.SystemLanguage()));
}
