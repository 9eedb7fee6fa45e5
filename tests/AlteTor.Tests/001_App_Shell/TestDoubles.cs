using AlteTor.Core;

namespace AlteTor.Tests.App.Shell;

/// <summary>Runs what is posted at once, on the caller's thread.</summary>
internal sealed class InlineMain : IMainThread
{
    public void Post(Action action) => action();
}

/// <summary>A clock whose timers fire, and whose monotonic time moves, only when the test says so.</summary>
internal sealed class ManualTimers : TimeProvider
{
    private readonly List<Armed> _armed = [];

    public long Ticks { get; set; }

    public override long GetTimestamp() => Ticks;

    public override long TimestampFrequency => TimeSpan.TicksPerSecond;

    public override ITimer CreateTimer(TimerCallback callback, object? state, TimeSpan dueTime, TimeSpan period)
    {
        var timer = new Armed(this, () => callback(state));
        _armed.Add(timer);
        return timer;
    }

    /// <summary>Fires every timer still armed.</summary>
    public void Fire()
    {
        foreach (var timer in _armed.ToList())
        {
            _armed.Remove(timer);
            timer.Fire();
        }
    }

    private sealed class Armed(ManualTimers owner, Action fire) : ITimer
    {
        public void Fire() => fire();

        public bool Change(TimeSpan dueTime, TimeSpan period) => true;

        public void Dispose() => owner._armed.Remove(this);

        public ValueTask DisposeAsync()
        {
            Dispose();
            return ValueTask.CompletedTask;
        }
    }
}
