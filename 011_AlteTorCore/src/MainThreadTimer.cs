namespace AlteTor.Core;

/// <summary>
/// A timer whose firing is queued on the main thread rather than run on a thread of its own.
///
/// The callback is handed to <see cref="IMainThread"/>, and the generation underneath makes a
/// firing that was already queued when its timer was restarted or cancelled find itself
/// superseded and do nothing.
/// </summary>
public sealed class MainThreadTimer : System.IDisposable
{
    private readonly System.TimeProvider _time;
    private readonly IMainThread _main;
    private System.Threading.ITimer? _timer;
    private int _start;

    public MainThreadTimer(System.TimeProvider time, IMainThread main)
    {
        ArgumentNullException.ThrowIfNull(time);
        ArgumentNullException.ThrowIfNull(main);
        _time = time;
        _main = main;
    }

    /// <summary>Arms the timer, superseding whatever it was doing before.</summary>
    public void Start(System.TimeSpan delay, System.Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        // Cancelling first leaves at most one live timer and retires every earlier firing.
        Cancel();
        // Each posted firing compares the generation it was armed with against the current one.
        // After Start (generation 1), a posted firing, and then Cancel (generation 2), that firing
        // sees 1 ≠ 2 and skips the action.
        var start = _start;
        _timer = _time.CreateTimer(
            _ => _main.Post(() => { if (start == _start) { action(); } }),
            null,
            delay,
            System.Threading.Timeout.InfiniteTimeSpan);
    }

    /// <summary>Disarms the timer and supersedes any callback it already posted.</summary>
    public void Cancel()
    {
        // The generation moves on before the timer is disposed, so a firing already in flight is
        // superseded too.
        _start++;
        _timer?.Dispose();
        _timer = null;
    }

    public void Dispose() => Cancel();
}
