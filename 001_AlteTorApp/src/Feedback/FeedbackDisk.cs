using AlteTor.Core.Logging;

using System.Runtime.ExceptionServices;

namespace AlteTor.App.Feedback;

/// <summary>
/// The one route the feedback service's blocking file work takes to the disk. Each write runs
/// whole and alone, in arrival order, no matter how many types use the service. Every blocking
/// body must take this rather than going off the main thread itself: the guarantee is that
/// nothing else interleaves, and another caller would silently break it.
/// </summary>
public sealed class FeedbackDisk
{
    private readonly Func<Action, Task> _offMain;
    private readonly ClientLog _log;
    /// <summary>
    /// One permit: a single body runs at a time.
    /// </summary>
    private readonly SemaphoreSlim _turn = new(1, 1);
    private readonly ManualResetEventSlim _idle = new(initialState: true);
    private readonly Lock _gate = new();
    private int _pending;

    public FeedbackDisk(Func<Action, Task> offMain, ClientLog log)
    {
        _offMain = offMain ?? throw new ArgumentNullException(nameof(offMain));
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    /// <summary>
    /// Runs one blocking body whole and alone, in arrival order, and reports whether it
    /// completed. Every write is best-effort: a failure is logged and answered with false.
    /// </summary>
    public async Task<bool> RunAsync(Action work)
    {
        ArgumentNullException.ThrowIfNull(work);

        // Counted before queueing, so WaitUntilIdle also waits for writes still waiting their
        // turn.
        lock (_gate)
        {
            if (++_pending == 1)
            {
                _idle.Reset();
            }
        }

        // No token, so an admitted write is never abandoned in the queue.
        await _turn.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            await _offMain(work).ConfigureAwait(false);
            return true;
        }
        catch (Exception error)
        {
            // The exception stops here; callers learn of failure only through false.
            _log.Error("feedback", "The feedback's files could not be written.", error);
            return false;
        }
        finally
        {
            _turn.Release();

            lock (_gate)
            {
                // Idle is signalled only when the last admitted write ends. With nothing pending,
                // WaitUntilIdle returns true at once.
                if (--_pending == 0)
                {
                    _idle.Set();
                }
            }
        }
    }

    /// <summary>
    /// Blocks until every admitted write has finished. False when the limit passed first.
    /// </summary>
    public bool WaitUntilIdle(TimeSpan limit) => _idle.Wait(limit);
}
