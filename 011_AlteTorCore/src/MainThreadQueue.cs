using System.Collections.Concurrent;

namespace AlteTor.Core;

/// <summary>
/// A first-in, first-out queue drained from one thread, with a per-pump budget.
/// Work is posted here from any thread and drained at an explicit point, bounded by the
/// budget given to each drain; an action that throws is handed to the error callback.
/// </summary>
public sealed class MainThreadQueue : IMainThread
{
    private readonly System.TimeProvider _time;
    private readonly System.Action<System.Exception> _onError;
    private readonly ConcurrentQueue<System.Action> _queue = new();

    public MainThreadQueue(System.TimeProvider time, System.Action<System.Exception> onError)
    {
        ArgumentNullException.ThrowIfNull(time);
        ArgumentNullException.ThrowIfNull(onError);
        _time = time;
        _onError = onError;
    }

    /// <summary>How much is queued and not yet drained.</summary>
    public int Pending => _queue.Count;

    /// <summary>From any thread, including this one.</summary>
    public void Post(System.Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        _queue.Enqueue(action);
    }

    /// <summary>
    /// Runs whatever is queued until nothing is, or until <paramref name="budget"/> has been spent,
    /// and says how much it ran. The budget is checked after each action rather than before, so
    /// one that keeps posting the next is bounded by what each step costs, and one step is never
    /// refused for having arrived late.
    /// </summary>
    public int Drain(System.TimeSpan budget)
    {
        // The clock is the TimeProvider's, so a test's fake clock decides when the budget is
        // spent.
        var start = _time.GetTimestamp();
        var ran = 0;
        // Anything an action posts joins this same queue and may run in this drain, if the budget
        // allows.
        while (_queue.TryDequeue(out var action))
        {
            try
            {
                action();
            }
            catch (System.Exception error)
            {
                // A throwing action is reported and the drain goes on; it still counts towards the
                // number run.
                _onError(error);
            }

            ran++;

            // Checked after running, so a zero budget runs exactly one action when any is queued.
            if (_time.GetElapsedTime(start) >= budget)
            {
                break;
            }
        }

        return ran;
    }
}
