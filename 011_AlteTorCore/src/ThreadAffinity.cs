namespace AlteTor.Core;

/// <summary>
/// The reactor graph belongs to one thread: the thread that created this guard.
///
/// One class rather than one per component, because the guard is the same
/// everywhere. Only writes are checked; a write from another thread throws, and
/// the result has to be handed over to the owning thread instead.
/// </summary>
public sealed class ThreadAffinity
{
    /// <summary>
    /// The owner is fixed at construction, so the guard has to be created on the thread that will
    /// write the graph.
    /// </summary>
    private readonly int _owner = Environment.CurrentManagedThreadId;

    public void Check()
    {
        // Compared by managed thread id. Reads never reach this check.
        if (Environment.CurrentManagedThreadId != _owner)
        {
            throw new InvalidOperationException(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"State written on thread {Environment.CurrentManagedThreadId}; only the main thread ({_owner}) writes state. "
                + $"Hand the result over with IMainThread.Post."));
        }
    }
}
