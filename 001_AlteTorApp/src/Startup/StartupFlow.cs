using AlteTor.Core;
using AlteTor.Core.Logging;
using AlteTor.Core.Reactive;
using AlteTor.Session;

namespace AlteTor.App.Startup;

/// <summary>
/// The update check the boot runs before restoring the session.
/// </summary>
public interface IStartupUpdateCheck
{
    /// <summary>Runs the boot check and resolves once it settles.</summary>
    Task<StartupUpdateCheckResult> CheckOnStartupAsync();
}

/// <summary>What came out of <see cref="IStartupUpdateCheck.CheckOnStartupAsync" />.</summary>
public enum StartupUpdateCheckResult
{
    /// <summary>Nothing blocks startup; carry on to restoring the session.</summary>
    Continue,

    /// <summary>The installed files are behind; stay blocked until the launcher restarts onto the update.</summary>
    Blocked,
}

/// <summary>Where the app start stands.</summary>
public enum StartupPhase
{
    /// <summary>The boot update check has not settled yet.</summary>
    CheckingUpdates,

    /// <summary>Reading a stored session.</summary>
    RestoringSession,

    /// <summary>
    /// A stored session could not be reached; waiting for a retry or for continuing signed out.
    /// </summary>
    SessionUnavailable,

    /// <summary>Settled on the login page — signed in, or there is no session to restore.</summary>
    Ready,

    /// <summary>The installed files are behind; stay blocked until the launcher restarts onto the update.</summary>
    Blocked,
}

/// <summary>
/// Where the boot stands, and the buttons that end it: <see cref="RunAsync" /> runs the update check and then the session's restore; while the
/// stored session cannot be reached the <see cref="StartupPhase.SessionUnavailable" /> state keeps retrying (5 s, 10 s, 20 s, then every 30 s),
/// with <see cref="RetryRestore" /> and <see cref="ContinueSignedOut" /> as the ways through.
/// </summary>
public sealed class StartupFlow : IDisposable
{
    /// <summary>How long the update check may stand before the boot continues without it, so an outage cannot hold the screen shut.</summary>
    public static readonly TimeSpan UpdateCheckLimit = TimeSpan.FromSeconds(30);

    /// <summary>The outage backoff: 5 s, 10 s, 20 s, then every 30 s.</summary>
    public static readonly IReadOnlyList<TimeSpan> RestoreRetryDelays = [TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(30),];

    /// <summary>The log entries' category.</summary>
    internal const string LogCategory = "startup";

    private readonly IStartupUpdateCheck _updates;
    private readonly ISessionRestore _session;
    private readonly IMainThread _main;
    private readonly MainThreadTimer _retry;
    private readonly MainThreadTimer _updateLimit;
    private readonly ClientLog _log;
    private readonly State<StartupPhase> _phase;
    /// <summary>
    /// Continuations run asynchronously, so RunAsync's awaiter does not run inline inside Settle
    /// while the phase is being changed on the main thread.
    /// </summary>
    private readonly TaskCompletionSource _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Set once by RunAsync, so repeated calls share a single boot run instead of starting another.
    /// </summary>
    private Task? _run;
    /// <summary>
    /// This is never reset, and the index clamps at the last delay. Attempts 0, 1 and 2 wait 5, 10
    /// and 20 s, and attempt 3 and later wait 30 s each.
    /// </summary>
    private int _retryAttempt;

    /// <summary>
    /// Assembles the boot around the caller's check and restore, with the outage retry waiting on main-thread time.
    /// </summary>
    public StartupFlow(IStartupUpdateCheck updates, ISessionRestore session, Reactor reactor, IMainThread main, TimeProvider time, ClientLog log)
    {
        ArgumentNullException.ThrowIfNull(reactor, nameof(reactor));

        _updates = updates ?? throw new ArgumentNullException(nameof(updates));
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _main = main ?? throw new ArgumentNullException(nameof(main));
        _retry = new(time, main);
        _updateLimit = new(time, main);
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _phase = reactor.State(StartupPhase.CheckingUpdates);
    }

    /// <summary>Where the boot stands, for the loading screen and the login view to follow.</summary>
    public IReadOnlyState<StartupPhase> Phase => _phase;

    /// <summary>Runs the update check and then the boot's session step once; the task completes when the boot settles.</summary>
    public Task RunAsync()
    {
        var ready = _ready.Task;
        _run ??= StartAsync();
        return ready;
    }

    /// <summary>The unavailable session's retry: restores again outside the backoff schedule.</summary>
    public void RetryRestore()
    {
        // Only valid while the session is unavailable. RestoreAsync first cancels the pending
        // scheduled retry, so a manual retry does not run alongside it.
        if (_phase.Value == StartupPhase.SessionUnavailable)
            _ = RestoreAsync();
    }

    /// <summary>The unavailable session's other way through: the sign-in page.</summary>
    public void ContinueSignedOut()
    {
        // Ignored in any other phase, so a settled or blocked boot cannot be turned into Ready
        // from here.
        if (_phase.Value == StartupPhase.SessionUnavailable)
            Settle(StartupPhase.Ready);
    }

    /// <summary>Cancels the retry's delay and the update check's limit, so dispose does not leave a pending main-thread callback behind.</summary>
    public void Dispose()
    {
        CancelRetry();
        _updateLimit.Cancel();
    }

    /// <summary>
    /// The update check first, then the session step: a check over its thirty-second budget is left behind with a warning, and one that throws is
    /// logged; either way the boot goes on. The limit's callback fails only <em>this awaiting</em>, never the check itself, whose outcome the
    /// late-failure logging below reads off the very same task.
    /// </summary>
    private async Task StartAsync()
    {
        _phase.Value = StartupPhase.CheckingUpdates;

        var updateCheck = StartupUpdateCheckResult.Continue;
        var limit = new TaskCompletionSource<StartupUpdateCheckResult>();
        // The limit starts before the check is called, so the check's synchronous part also counts
        // against the thirty seconds.
        _updateLimit.Start(UpdateCheckLimit, () => limit.TrySetResult(StartupUpdateCheckResult.Continue));

        try
        {
            var check = _updates.CheckOnStartupAsync();
            // WhenAny itself never throws; a failed check only throws at the second await, where
            // the catch below logs it.
            var first = await _main.OnMainAsync(Task.WhenAny(check, limit.Task));
            if (ReferenceEquals(first, check))
                updateCheck = await check;
            else
            {
                _log.Warning(LogCategory, "The update check on startup took too long; continuing.");

                // A check that lost the race is never awaited again, so its late failure is logged
                // here instead of going unobserved.
                LogLateFailure(check);
            }
        }
        catch (Exception error)
        {
            _log.Error(LogCategory, "The update check on startup failed; continuing.", error);
        }
        finally
        {
            // Cancelled on every path, so the limit's callback cannot fire after the check has
            // already settled.
            _updateLimit.Cancel();
        }

        // A timed-out or failed check leaves updateCheck at Continue, so only a check that
        // completed with Blocked stops the boot.
        if (updateCheck is StartupUpdateCheckResult.Blocked)
        {
            Settle(StartupPhase.Blocked);
            return;
        }

        await RestoreAsync();
    }

    /// <summary>
    /// Logs a check that only failed once the limit had let go of it.
    /// </summary>
    private void LogLateFailure(Task<StartupUpdateCheckResult> check)
        => check.ContinueWith(
            failed => _log.Error(LogCategory, "The update check on startup failed after the start went on.", failed.Exception!.GetBaseException()),
            CancellationToken.None,
            TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);

    /// <summary>
    /// One restore attempt: the login page when it settles or fails, the unavailable state with a scheduled retry when the stored session could not
    /// be reached. A failure that throws is logged and then treated as signed out, so a session that cannot be read cannot hold the start open.
    /// </summary>
    private async Task RestoreAsync()
    {
        // Clears any scheduled retry, so only one restore runs at a time.
        CancelRetry();
        _phase.Value = StartupPhase.RestoringSession;

        RestoreOutcome outcome;
        try
        {
            outcome = await _main.OnMainAsync(_session.RestoreAsync());
        }
        catch (Exception error)
        {
            _log.Error(LogCategory, "Restoring the session failed; continuing signed out.", error);
            // A restore that throws is treated as no session, and so leads to Ready rather than to
            // another retry.
            outcome = RestoreOutcome.SignedOut;
        }

        if (outcome is not RestoreOutcome.Unavailable)
        {
            Settle(StartupPhase.Ready);
            return;
        }

        _phase.Value = StartupPhase.SessionUnavailable;
        // For example, at _retryAttempt 5 the index is Min(5, 3) = 3, which gives a wait of 30 s.
        var delay = RestoreRetryDelays[Math.Min(_retryAttempt, RestoreRetryDelays.Count - 1)];
        _retryAttempt++;
        _retry.Start(delay, () => _ = RestoreAsync());
    }

    /// <summary>Puts the boot on its reached result and lets its single run's awaiter go on, logging the result once.</summary>
    private void Settle(StartupPhase phase)
    {
        CancelRetry();
        _phase.Value = phase;

        // Only the first Settle completes the boot and logs; any later call just updates the
        // phase.
        if (_ready.TrySetResult())
            _log.Info(LogCategory, phase is StartupPhase.Ready ? "Ready." : "Blocked by an update.");
    }

    /// <summary>Dismisses a pending retry's delay, so a settled outcome does not leave a main-thread callback behind.</summary>
    private void CancelRetry()
        => _retry.Cancel();
}
