using AlteTor.Core.Logging;

namespace AlteTor.Core;

/// <summary>
/// Notes a jump of the system clock by watching two different things.
/// <para>
/// The wall clock follows <c>settimeofday</c>: a user or a time daemon stepping it shows up there and nowhere else.
/// So a wall clock that moves more than <see cref="Tolerance"/> away from the monotonic clock is a step, and a frame
/// that took longer than <see cref="Tolerance"/> is a stall or a suspend. Either is enough.
/// </para>
/// </summary>
public sealed class ClockWatchdog
{
    /// <summary>How often the check may run, on the <b>monotonic</b> clock.</summary>
    public static readonly TimeSpan CheckEvery = TimeSpan.FromSeconds(1);

    /// <summary>How far the two clocks may disagree before it counts as a jump. Wide enough to ride out NTP tightening the rate a little.</summary>
    public static readonly TimeSpan Tolerance = TimeSpan.FromSeconds(2);

    private readonly TimeProvider _time;
    private readonly ServerClock _server;
    private readonly ClientLog _log;

    private bool _started;
    private long _lastFrame;
    private long _checkedAtTimestamp;
    private DateTimeOffset _checkedAtWall;

    public ClockWatchdog(TimeProvider time, ServerClock server, ClientLog log)
    {
        ArgumentNullException.ThrowIfNull(time);
        ArgumentNullException.ThrowIfNull(server);
        ArgumentNullException.ThrowIfNull(log);
        _time = time;
        _server = server;
        _log = log;
    }

    /// <summary>Raised on the thread that calls <see cref="Tick"/> when a jump is found.</summary>
    public event Action<ClockJump>? Jumped;

    /// <summary>Checks the clocks. Cheap enough to call every frame; only compares the clocks once a second or after a long frame.</summary>
    public void Tick()
    {
        // Both clocks are read once here, so the wall and monotonic readings below describe the
        // same moment.
        long now = _time.GetTimestamp();
        DateTimeOffset nowWall = _time.GetUtcNow();

        // The first call only sets the baselines, because there is no earlier reading to compare
        // with.
        if (!_started)
        {
            _started = true;
            _lastFrame = now;
            MarkChecked(now, nowWall);
            return;
        }

        TimeSpan frameGap = _time.GetElapsedTime(_lastFrame, now);
        // This is updated on every call, even when the check is skipped, so the gap always covers
        // one frame only.
        _lastFrame = now;

        TimeSpan sinceCheck = _time.GetElapsedTime(_checkedAtTimestamp, now);
        // A frame longer than Tolerance forces the comparison at once, even before a second has
        // passed.
        if (frameGap <= Tolerance && sinceCheck < CheckEvery)
        {
            // No frame lost time and it is not time to look yet.
            return;
        }

        TimeSpan wall = nowWall - _checkedAtWall;
        // The baseline is reset before the decision, so the next interval starts here and one jump
        // is reported once rather than on every later tick.
        MarkChecked(now, nowWall);

        ClockJump jump = new(Wall: wall, Monotonic: sinceCheck, FrameGap: frameGap);
        // Duration() makes the test work both ways. Over a 1 s check, a wall clock stepped forward
        // 5 s gives wall 6 s, a difference of 5 s. Stepped back 3 s, it gives wall -2 s, a
        // difference of 3 s. Both exceed the 2 s tolerance.
        if (frameGap <= Tolerance && (wall - sinceCheck).Duration() <= Tolerance)
        {
            return;
        }

        OnJump(jump);
    }

    private void MarkChecked(long now, DateTimeOffset wall)
    {
        _checkedAtTimestamp = now;
        _checkedAtWall = wall;
    }

    private void OnJump(ClockJump jump)
    {
        _log.Warning("clock", "Time jumped (a suspend or a clock change): resynchronizing the server clock and the deadlines.",
            new LogField("wallMs", (long)jump.Wall.TotalMilliseconds),
            new LogField("monotonicMs", (long)jump.Monotonic.TotalMilliseconds),
            new LogField("frameGapMs", (long)jump.FrameGap.TotalMilliseconds));

        // The server clock is marked before the event is raised, so this still happens if a
        // handler throws.
        _server.MarkStale();
        Jumped?.Invoke(jump);
    }
}

/// <summary>
/// One observed jump of the system clock.
/// </summary>
/// <param name="Wall">How far the wall clock moved across the observed interval. Negative means it went backwards.</param>
/// <param name="Monotonic">How far the monotonic clock moved across the same interval.</param>
/// <param name="FrameGap">How far the monotonic clock moved since the frame before.</param>
public readonly record struct ClockJump(TimeSpan Wall, TimeSpan Monotonic, TimeSpan FrameGap);
