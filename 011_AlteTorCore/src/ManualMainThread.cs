using System.Collections.Concurrent;

namespace AlteTor.Core;

/// <summary>
/// An <see cref="IMainThread"/> the caller pumps, so nothing posted runs except at the pump's
/// next turn.
/// <para>
/// Posting from the pumping thread runs the action within the same pump, queued behind the
/// current one.
/// </para>
/// </summary>
public sealed class ManualMainThread : IMainThread
{
    private readonly ConcurrentQueue<System.Action> _queue = new();

    /// <summary>How much is waiting, for a test that wants to assert nothing is.</summary>
    public int Pending => _queue.Count;

    /// <summary>Queues the action for the next pump; never runs it here and now.</summary>
    public void Post(System.Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        _queue.Enqueue(action);
    }

    /// <summary>
    /// Runs everything posted, including whatever running it posts, until nothing is left.
    /// The limit is a guard rather than a budget: a pump that keeps posting forever is a defect
    /// to surface, not to spin on.
    /// </summary>
    public int RunPending(int limit = 10000)
    {
        var ran = 0;
        // Actions posted by running ones join this queue and run in this same pump.
        while (_queue.TryDequeue(out var action))
        {
            // Checked before running the next action, so a pump of exactly limit actions returns
            // normally. The throw comes only when a further action is waiting.
            if (ran == limit)
            {
                throw new System.InvalidOperationException(
                    $"More than {limit} main-thread actions in one pump: an action keeps posting another.");
            }

            // An exception from an action leaves RunPending, and whatever is still queued waits
            // for the next pump.
            action();
            ran++;
        }

        return ran;
    }
}
