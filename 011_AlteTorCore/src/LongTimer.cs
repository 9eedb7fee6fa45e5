namespace AlteTor.Core;

/// <summary>
/// A one-shot action due at a wall-clock moment further away than one .NET timer may wait.
/// A timer is told a span from now, so a deadline beyond the widest wait one may have (about
/// forty-nine days) cannot be given to one timer. It is given instead to a chain of timers,
/// each no longer than that, the last of which is the one that fires.
/// </summary>
public sealed class LongTimer : IDisposable
{
    /// <summary>The widest span one timer may be handed, a little under fifty days.</summary>
    public static readonly TimeSpan MaxChunk = TimeSpan.FromMilliseconds(4294967294);

    private readonly TimeProvider _time;
    private readonly DateTimeOffset _at;
    private readonly Action _callback;
    private readonly System.Threading.Lock _gate = new();
    private ITimer? _timer;
    private bool _cancelled;

    private LongTimer(TimeProvider time, DateTimeOffset at, Action callback)
    {
        _time = time;
        _at = at;
        _callback = callback;
    }

    /// <summary>The callback runs once, at <paramref name="at"/> on the <paramref name="time"/>'s clock; already-due runs at once, later than that spans one timer.</summary>
    public static LongTimer Start(TimeProvider time, DateTimeOffset at, Action callback)
    {
        ArgumentNullException.ThrowIfNull(time);
        ArgumentNullException.ThrowIfNull(callback);
        var timer = new LongTimer(time, at, callback);
        timer.Arm();
        return timer;
    }

    /// <summary>Cancels whatever is still pending; the callback does not run.</summary>
    public void Dispose()
    {
        using (_gate.EnterScope())
        {
            _cancelled = true;
            _timer?.Dispose();
            _timer = null;
        }
    }

    private void Arm()
    {
        // One step at a time and the clock read again: when the deadline is reached is the
        // clock's say-so, not the arithmetic's, and a step that wakes a moment early arms the rest.
        var remaining = _at - _time.GetUtcNow();
        // A deadline already past is clamped to zero, so it fires at once; a timer is not given a
        // negative wait.
        if (remaining < TimeSpan.Zero)
        {
            remaining = TimeSpan.Zero;
        }

        // Decided from this reading of the clock. With 100 days left, this step waits MaxChunk and
        // the next Arm reads the clock again.
        var last = remaining <= MaxChunk;
        using (_gate.EnterScope())
        {
            // Checked under the lock, so a Dispose that races a re-arm never leaves a new timer
            // running.
            if (_cancelled)
            {
                return;
            }

            // The previous step's timer is disposed before it is replaced, so only one is ever
            // held.
            _timer?.Dispose();
            _timer = _time.CreateTimer(_ => Elapsed(last), null, last ? remaining : MaxChunk, Timeout.InfiniteTimeSpan);
        }
    }

    private void Elapsed(bool last)
    {
        if (!last)
        {
            Arm();
            return;
        }

        using (_gate.EnterScope())
        {
            if (_cancelled)
            {
                return;
            }

            // Marked before the callback runs, so the callback runs at most once and a later
            // Dispose does nothing.
            _cancelled = true;
            _timer?.Dispose();
            _timer = null;
        }

        // Run outside the lock, so a slow callback does not hold up Dispose.
        _callback();
    }
}
