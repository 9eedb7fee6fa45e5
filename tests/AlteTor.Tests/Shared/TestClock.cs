namespace AlteTor.Tests;

/// <summary>
/// A clock that moves only when the test moves it: the wall clock and the monotonic one together
/// (<see cref="Advance"/>) or apart. Its timers are one-shot and fire, on the advancing thread, once
/// the monotonic clock reaches them.
/// </summary>
internal sealed class TestClock(DateTimeOffset now) : TimeProvider
{
    private readonly Lock _lock = new();
    private readonly List<Timer> _armed = [];
    private DateTimeOffset _wall = now;
    private long _ticks;

    public TestClock() : this(DateTimeOffset.UtcNow) { }

    public DateTimeOffset Wall
    {
        get { lock (_lock) return _wall; }
        set { lock (_lock) _wall = value; }
    }

    public long Ticks
    {
        get { lock (_lock) return _ticks; }
        // Setting Ticks or Wall directly fires no timer; only Advance checks _armed.
        set { lock (_lock) _ticks = value; }
    }

    public override DateTimeOffset GetUtcNow() => Wall;

    public override long GetTimestamp() => Ticks;

    /// <summary>
    /// Timestamps count TimeSpan ticks, so Advance(TimeSpan.FromSeconds(1)) moves GetTimestamp by
    /// 10,000,000.
    /// </summary>
    public override long TimestampFrequency => TimeSpan.TicksPerSecond;

    public override ITimer CreateTimer(TimerCallback callback, object? state, TimeSpan dueTime, TimeSpan period)
    {
        var timer = new Timer(this, () => callback(state));
        // period is kept nowhere, so every timer fires once unless Change re-arms it.
        timer.Change(dueTime, period);
        return timer;
    }

    public void Advance(TimeSpan by)
    {
        List<Timer> due;
        lock (_lock)
        {
            _wall += by;
            _ticks += by.Ticks;
            due = [.. _armed.Where(timer => timer.Due <= _ticks)];
            _armed.RemoveAll(due.Contains);
        }

        // Fired outside the lock and after removal, so a callback that re-arms its timer waits for
        // the next Advance, even with a zero due time.
        foreach (var timer in due) timer.Fire();
    }

    private sealed class Timer(TestClock clock, Action fire) : ITimer
    {
        public long Due { get; private set; }

        public void Fire() => fire();

        public bool Change(TimeSpan dueTime, TimeSpan period)
        {
            lock (clock._lock)
            {
                clock._armed.Remove(this);
                // An infinite due time only disarms, which is all Dispose does.
                if (dueTime == Timeout.InfiniteTimeSpan) return true;
                // Due is absolute: at Ticks 50, a 30-tick due time fires once Ticks reaches 80.
                Due = clock._ticks + dueTime.Ticks;
                clock._armed.Add(this);
            }

            return true;
        }

        public void Dispose() => Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);

        public ValueTask DisposeAsync()
        {
            Dispose();
            return ValueTask.CompletedTask;
        }
    }
}
