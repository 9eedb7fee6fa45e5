namespace AlteTor.Core;

/// <summary>
/// The game's main thread, as seen from any other: work handed to it runs there, later, in the
/// order it was posted.
/// </summary>
public interface IMainThread
{
    /// <summary>Queues the action for the main thread; callable from any thread.</summary>
    void Post(Action action);
}
