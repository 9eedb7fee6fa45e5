using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AlteTor.Core;
using AlteTor.Core.Logging;
using AlteTor.Core.Reactive;
using AlteTor.UpdateKit;

namespace AlteTor.Update;

/// <summary>
/// Takes orders from the server about what the launcher must do, and walks the rollout's
/// steps as one state machine.
///
/// Every phase the UI will ever show exists ahead of time and is a value on <see cref="Phase"/>,
/// so a panel is <c>when (Phase.Value is UpdatePhase.Downloading)</c> and nothing leaks through as
/// a spinner without a destination.
///
/// <see cref="UpdatePhase.Installing"/> promises that the launcher is installing and closing itself
/// for the relaunch, and renders as much.
///
/// Every method is main-thread-only, and they await one another, so the whole controller is one
/// walk through its own states and no lock is needed.
/// </summary>
public sealed partial class ClientUpdater : IDisposable
{
  internal const string LogCategory = "update";

  private readonly IGameUpdater _updater;
  private readonly string _clientVersion;
  private readonly IMainThread _main;
  private readonly TimeProvider _time;
  private readonly ClientLog _log;
  private readonly Func<double> _random;

  private readonly MainThreadTimer _backgroundStart;

  private readonly State<UpdatePhase> _phase;
  private readonly State<bool> _mandatory;
  private readonly State<string?> _targetVersion;
  private readonly State<string?> _requiredVersion;
  private readonly State<DownloadProgress?> _progress;
  private readonly State<UpdateFailure?> _failure;
  private readonly State<long?> _missingMegabytes;
  private readonly State<ScheduledUpdate?> _scheduled;

  private readonly CancellationTokenSource _stop = new();
  private readonly List<TaskCompletionSource<IPendingUpdate?>> _sharing = [];

  private IPendingUpdate? _latest;
  private bool _downloaded,
    _installed,
    _downloading,
    _installing;
  private LongTimer? _enforceTimer;

  public ClientUpdater(
    IGameUpdater updater,
    string clientVersion,
    Reactor reactor,
    IMainThread main,
    TimeProvider time,
    ClientLog log,
    Func<double> random
  )
  {
    ArgumentNullException.ThrowIfNull(reactor);
    _updater = updater ?? throw new ArgumentNullException(nameof(updater));
    _clientVersion = clientVersion ?? throw new ArgumentNullException(nameof(clientVersion));
    _main = main ?? throw new ArgumentNullException(nameof(main));
    _time = time ?? throw new ArgumentNullException(nameof(time));
    _log = log ?? throw new ArgumentNullException(nameof(log));
    _random = random ?? throw new ArgumentNullException(nameof(random));
    _backgroundStart = new MainThreadTimer(time, main);
    _phase = reactor.State(UpdatePhase.Idle);
    _mandatory = reactor.State(false);
    _targetVersion = reactor.State<string?>(null);
    _requiredVersion = reactor.State<string?>(null);
    _progress = reactor.State<DownloadProgress?>(null);
    _failure = reactor.State<UpdateFailure?>(null);
    _missingMegabytes = reactor.State<long?>(null);
    _scheduled = reactor.State<ScheduledUpdate?>(null);
  }

  public IReadOnlyState<UpdatePhase> Phase => _phase;

  public IReadOnlyState<bool> Mandatory => _mandatory;

  public IReadOnlyState<string?> TargetVersion => _targetVersion;

  public IReadOnlyState<string?> RequiredVersion => _requiredVersion;

  public IReadOnlyState<DownloadProgress?> Progress => _progress;

  public IReadOnlyState<UpdateFailure?> Failure => _failure;

  /// <summary>
  /// How much space is needed while there is not enough.
  /// </summary>
  public IReadOnlyState<long?> MissingMegabytes => _missingMegabytes;

  public IReadOnlyState<ScheduledUpdate?> Scheduled => _scheduled;

  /// <summary>
  /// The current time, for the updating window's countdown.
  /// </summary>
  public DateTimeOffset Now => _time.GetUtcNow();

  /// <summary>
  /// What it can do, for the window to show as something to do instead of a bar that goes
  /// nowhere.
  /// </summary>
  public UpdateSupport Support => _updater.Support;

  /// <summary>
  /// Looks for an update before the sign-in screen, so that an update arrives without a second
  /// launch.
  ///
  /// Returns <c>true</c> when an update is required or a retry after a failed start is waiting,
  /// and <c>false</c> when the player can go on.
  /// </summary>
  public async Task<bool> CheckOnStartupAsync()
  {
    // After a failed start the player's retry is what is waiting; a check here would only
    // start a second walk.
    if (WaitsForRetry)
    {
      return true;
    }

    // The platform is checked first, so an unsupported one never shows Checking.
    if (Support != UpdateSupport.Supported)
    {
      // Nothing to fetch on this platform, and saying so here is what stops the window from
      // sitting at a checking spinner forever.
      _phase.Value = UpdatePhase.Unsupported;
      return false;
    }

    _phase.Value = UpdatePhase.Checking;

    IPendingUpdate? found;
    try
    {
      found = await _main.OnMainAsync(InvokeAsync(() => _updater.CheckAsync(_stop.Token)));
    }
    catch (Exception error) when (error is not OperationCanceledException)
    {
      // An unchecked update is not a reason to stop the player getting to the game.
      _log.Warning(LogCategory, "The update check on startup failed; continuing.", error);
      _phase.Value = UpdatePhase.Idle;
      return false;
    }

    if (found is null)
    {
      _phase.Value = UpdatePhase.UpToDate;
      return false;
    }

    // Flags from an earlier update are dropped, so the one just found gets downloaded rather than
    // taken as already fetched.
    Forget();
    _latest = found;
    RequireUpdate(found.Version);
    return true;
  }

  // --- HANDLING ORDERS ----------------------------------------------------------------

  /// <summary>
  /// The server refused this client as older than the version it requires.
  ///
  /// A required version that is not newer than what is running is ignored rather than trusted.
  /// </summary>
  public void HandleClientOutdated(string requiredVersion)
  {
    // SemVer.Parse hands back null for something it doesn't recognise rather than throwing; only
    // a pair that can be compared is grounds to ignore the order.
    var required = SemVer.Parse(requiredVersion);
    var running = SemVer.Parse(_clientVersion);
    // Equal versions are ignored too. For example, a required 1.4.0 with 1.4.0 running changes
    // nothing.
    if (required is not null && running is not null && SemVer.Compare(required, running) <= 0)
    {
      _log.Warning(
        LogCategory,
        $"Ignoring CLIENT_OUTDATED: required {requiredVersion} is not newer than {_clientVersion}."
      );
      return;
    }

    RequireUpdate(requiredVersion);
  }

  /// <summary>
  /// The deadline passed: from now there is no countdown, only the install the server has
  /// demanded.
  /// </summary>
  public void HandleUpdateEnforced(string version)
  {
    _scheduled.Value = null;
    CancelTimers();
    RequireUpdate(version);
  }

  /// <summary>
  /// A countdown began: show it, and, unless an update is already required, start downloading
  /// in the background after a random delay.
  /// </summary>
  public void HandleUpdateScheduled(string version, DateTimeOffset enforceAt, DateTimeOffset serverTime)
  {
    ArgumentException.ThrowIfNullOrEmpty(version);

    // The countdown is real time to the deadline, but every client's clock says a different one,
    // by however much ours is off the server's. Carrying the gap over is what lets everyone see
    // the same number.
    var offset = serverTime - _time.GetUtcNow();
    // Example: the server says 12:00:10 while our clock says 12:00:00, so the offset is +10s, and
    // a deadline of 12:05:10 server time becomes 12:05:00 on our clock.
    var firstSeen = enforceAt - offset;

    _scheduled.Value = new ScheduledUpdate(version, firstSeen);
    // A new countdown replaces the old one. Without this, the earlier timer would still fire and
    // enforce its own version.
    CancelTimers();
    // The timer's callback is posted to the main thread because every method here is
    // main-thread-only.
    _enforceTimer = LongTimer.Start(_time, firstSeen, () => _main.Post(() => HandleUpdateEnforced(version)));

    if (_updater.Support == UpdateSupport.Supported && !_mandatory.Value)
    {
      // A fresh random draw for each schedule gives each client its own delay.
      _backgroundStart.Start(
        UpdateCountdown.DownloadStartDelay(_random()),
        () => DownloadInBackgroundAsync(version)
      );
    }
  }

  public void HandleUpdateCancelled(string version)
  {
    ArgumentException.ThrowIfNullOrEmpty(version);
    // A cancellation only clears the countdown it names. Once an update is required, it no longer
    // stops anything.
    if (_mandatory.Value || _scheduled.Value?.Version != version)
    {
      return;
    }

    _scheduled.Value = null;
    CancelTimers();
  }

  /// <summary>
  /// The player's own answer to a countdown: install before it ends.
  /// </summary>
  public void InstallNow()
  {
    var scheduled = _scheduled.Value;
    if (scheduled is not null)
    {
      RequireUpdate(scheduled.Version);
    }
  }

  /// <summary>
  /// The player's answer for when the last start of a new version failed:
  /// fetch the same version again, and see whether a second attempt lands better.
  /// </summary>
  public void Retry()
  {
    if (Support == UpdateSupport.Supported)
    {
      // This goes straight to the walk, because RequireUpdate would return early while
      // WaitsForRetry holds.
      _ = InstallMandatoryAsync();
    }
  }

  /// <summary>
  /// Called when a version the bootstrapper started never got going and the bootstrapper went
  /// back to the running one.
  ///
  /// Marked, and put back as <see cref="UpdatePhase.Failed"/>, which means waiting rather than
  /// working: nothing retries until the player's <see cref="Retry"/>.
  /// </summary>
  public void ReportFailedStart(string version)
  {
    ArgumentException.ThrowIfNullOrEmpty(version);

    _log.Warning(LogCategory, $"Version {version} never started; the bootstrapper went back to {_clientVersion}.");
    // StartFailed makes WaitsForRetry true, so later orders are logged and dropped. It is cleared
    // only when a retry's download succeeds, or replaced when that retry fails.
    _mandatory.Value = true;
    _requiredVersion.Value = version;
    _targetVersion.Value = version;
    _failure.Value = UpdateFailure.StartFailed;
    _phase.Value = UpdatePhase.Failed;
  }

  public void Dispose()
  {
    CancelTimers();
    _backgroundStart.Dispose();
    // Cancelling stops any step still running. The source is disposed only after that.
    _stop.Cancel();
    _stop.Dispose();
  }

  // --- WALKING ------------------------------------------------------------------------

  private bool WaitsForRetry => _failure.Value == UpdateFailure.StartFailed;

  /// <summary>
  /// Marks (and publishes) that an update is required and starts the walk.
  /// When a retry is waiting, the marking stays put until the player retries.
  /// </summary>
  private void RequireUpdate(string version)
  {
    // The required version is not recorded either, so the failed version stays the one shown until
    // the retry.
    if (WaitsForRetry)
    {
      _log.Info(LogCategory, "Version " + version + " is required; waiting for the player's retry.");
      return;
    }

    _mandatory.Value = true;
    _requiredVersion.Value = version;

    if (Support != UpdateSupport.Supported)
    {
      // Nothing can be fetched on this platform; say so instead of showing a bar.
      _phase.Value = UpdatePhase.Unsupported;
      return;
    }

    _ = InstallMandatoryAsync();
  }

  /// <summary>
  /// The check, the download, the install, and the relaunch, in order, ending in exactly one of
  /// relaunch or <see cref="UpdatePhase.Failed"/>.
  /// </summary>
  private async Task InstallMandatoryAsync()
  {
    // One walk at a time: a press or an order that comes while a walk runs is taken by that walk.
    if (_installing)
    {
      return;
    }

    _installing = true;
    // Read once: a later order that changes the required version does not change what this walk
    // relaunches into.
    var version = _requiredVersion.Value;
    try
    {
      var update = await _main.OnMainAsync(EnsureDownloadedAsync(version));
      if (update is null)
      {
        _phase.Value = UpdatePhase.Unavailable;
        return;
      }

      // The previous failure is cleared before Installing, so the panel never shows installing next
      // to an old error.
      _failure.Value = null;
      _phase.Value = UpdatePhase.Installing;
      await StepAsync(UpdateFailure.Install, () => update.InstallAsync(_stop.Token));
      _installed = true;
      await StepAsync(UpdateFailure.Restart, () => _updater.RelaunchAsync(version!, _stop.Token));
    }
    catch (Exception error)
    {
      // Forgotten so a retry checks and downloads again instead of reusing a half-done update.
      Forget();
      var step = error as UpdateStepException;
      // Only an exception from StepAsync carries a step. Anything else, cancellation included,
      // leaves Failure and MissingMegabytes null.
      _failure.Value = step?.Failure;
      _missingMegabytes.Value = step?.MissingMegabytes;
      _phase.Value = UpdatePhase.Failed;
    }
    finally
    {
      _installing = false;
    }
  }

  /// <summary>
  /// Settles for an update at least as new as <paramref name="minVersion"/>, downloaded.
  ///
  /// Two walks over the same files must not run at once, so a call that arrives while a fetch is
  /// running joins it instead of starting its own.
  ///
  /// Downloading, or starting it; not installing.
  /// </summary>
  private async Task<IPendingUpdate?> EnsureDownloadedAsync(string? minVersion)
  {
    if (_downloading)
    {
      // A fetch is already running: join it, and fetch again only if what it brought is older
      // than this order asks for.
      var joined = new TaskCompletionSource<IPendingUpdate?>();
      _sharing.Add(joined);
      var shared = await _main.OnMainAsync(joined.Task);
      // A null result is passed on as unavailable. Only a result older than this order asks for
      // leads to a second fetch.
      return shared is not null && !IsAtLeast(shared.Version!, minVersion)
        ? await _main.OnMainAsync(EnsureDownloadedAsync(minVersion))
        : shared;
    }

    _downloading = true;
    try
    {
      var update = await _main.OnMainAsync(CheckAndDownloadAsync(minVersion));
      Share(joined => joined.TrySetResult(update));
      return update;
    }
    catch (Exception error)
    {
      Share(joined =>
      {
        if (error is OperationCanceledException)
        {
          // Halted, not broken, which is why every waiter has to end the same way: as a canceled
          // task and never a result.
          joined.TrySetCanceled();
        }
        else
        {
          joined.TrySetException(error);
        }
      });
      // Rethrown so the walk that started the fetch handles it through its own catch, the same way
      // its waiters do.
      throw;
    }
  }

  /// <summary>
  /// Hands a shared fetch's ending to every call that joined it, once, and ends the sharing.
  /// </summary>
  private void Share(Action<TaskCompletionSource<IPendingUpdate?>> outcome)
  {
    // Cleared before waiters are completed, so a waiter that finds the shared result too old
    // starts a fresh fetch rather than joining the finished one.
    _downloading = false;
    // The list is copied and emptied before the outcomes run, so anything added while they run
    // goes to the next round and not to the list being walked.
    var waiting = _sharing.ToArray();
    _sharing.Clear();
    foreach (var joined in waiting)
    {
      outcome(joined);
    }
  }

  private async Task<IPendingUpdate?> CheckAndDownloadAsync(string? minVersion)
  {
    // What is already fetched is only reused if it satisfies the order; otherwise it is
    // forgotten and checked for again.
    if (_latest is null || !IsAtLeast(_latest.Version!, minVersion))
    {
      Forget();

      _phase.Value = UpdatePhase.Checking;
      var found = await StepAsync(UpdateFailure.Check, () => _updater.CheckAsync(_stop.Token));
      if (found is null)
      {
        _phase.Value = UpdatePhase.Unavailable;
        return null;
      }

      _latest = found;
    }

    var update = _latest;
    _targetVersion.Value = update.Version;

    // A download finished earlier is not repeated for a later order that the same update
    // satisfies.
    if (!_downloaded)
    {
      _phase.Value = UpdatePhase.Downloading;
      _progress.Value = null;
      try
      {
        // Progress reports are posted to the main thread, so _progress is only ever written there.
        await StepAsync(UpdateFailure.Download, () => update.DownloadAsync((progress) => _main.Post(() => _progress.Value = progress), _stop.Token));
      }
      catch
      {
        // The update is forgotten, so the next attempt checks again instead of resuming this one.
        Forget();
        throw;
      }

      _downloaded = true;
    }

    _phase.Value = UpdatePhase.Ready;
    return update;
  }

  /// <summary>
  /// Swallows a failed check and a failed download for the background case, and only that:
  /// the mandatory path's own catch sees the same exceptions.
  /// </summary>
  private async Task DownloadInBackgroundAsync(string version)
  {
    if (_mandatory.Value)
    {
      return;
    }

    try
    {
      await _main.OnMainAsync(EnsureDownloadedAsync(version));
    }
    catch (Exception error) when (error is not OperationCanceledException)
    {
      _log.Warning(LogCategory, "The background update download failed.", error);
      // An order may have arrived during the download. In that case the mandatory walk owns the
      // phase, and Idle would hide it.
      if (!_mandatory.Value)
      {
        _phase.Value = UpdatePhase.Idle;
      }
    }
  }

  private void Forget()
  {
    _latest = null;
    _downloaded = false;
    _installed = false;
  }

  private void CancelTimers()
  {
    _enforceTimer?.Dispose();
    _enforceTimer = null;
    _backgroundStart.Cancel();
  }

  /// <summary>
  /// One external step of the walk, with a failure that knows which one it was.
  /// </summary>
  private async Task<T> StepAsync<T>(UpdateFailure step, Func<Task<T>> action)
  {
    try
    {
      return await _main.OnMainAsync(InvokeAsync(action));
    }
    catch (Exception error) when (error is not OperationCanceledException)
    {
      // Cancellation is not wrapped, so a stop is never reported as a failed step.
      throw new UpdateStepException(step, error);
    }
  }

  private Task StepAsync(UpdateFailure step, Func<Task> action) => StepAsync(
    step,
    async () =>
    {
      // The result is brought back to the main thread by the generic overload, so this
      // continuation need not be.
      await action().ConfigureAwait(false);
      return true;
    }
  );

  private static Task<T> InvokeAsync<T>(Func<Task<T>> action)
  {
    try
    {
      // A synchronous throw becomes a faulted task, so callers handle it in the same catch as an
      // asynchronous failure.
      return action();
    }
    catch (Exception error)
    {
      return Task.FromException<T>(error);
    }
  }

  private static bool IsAtLeast(string version, string? minVersion)
  {
    if (minVersion is null)
    {
      // With no minimum, any update satisfies the order.
      return true;
    }

    // SemVer.Parse hands back null for something it doesn't recognise rather than throwing; a
    // version that can't be compared is not held against the order.
    var minimum = SemVer.Parse(minVersion);
    var found = SemVer.Parse(version);
    // A version that fails to parse counts as new enough. For example, "nightly" satisfies a
    // minimum of 2.0.0.
    return minimum is null || found is null || SemVer.Compare(found, minimum) >= 0;
  }

  private sealed partial class UpdateStepException : Exception
  {
    /// <summary>
    /// A full disk and a bootstrapper too old for the package are failures of their own, whichever
    /// step met them; the disk's shortfall goes with the first.
    /// </summary>
    public UpdateStepException(UpdateFailure step, Exception inner)
      : base(inner.Message, inner)
    {
      Failure = inner switch
      {
        NotEnoughSpaceException => UpdateFailure.DiskSpace,
        BootstrapperTooOldException => UpdateFailure.Reinstall,
        _ => step,
      };
      MissingMegabytes = (inner as NotEnoughSpaceException)?.MissingMegabytes;
    }

    public UpdateFailure Failure { get; }

    public long? MissingMegabytes { get; }
  }
}
