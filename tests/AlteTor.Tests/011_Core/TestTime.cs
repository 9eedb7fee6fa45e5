namespace AlteTor.Tests.Core;

/// <summary>A clock the test moves: the wall clock and the monotonic one, together or apart.</summary>
internal sealed class TestTime(DateTimeOffset now) : TimeProvider
{
    public DateTimeOffset Wall { get; set; } = now;

    public long Ticks { get; set; }

    public override DateTimeOffset GetUtcNow() => Wall;

    public override long GetTimestamp() => Ticks;

    public override long TimestampFrequency => TimeSpan.TicksPerSecond;

    public void Advance(TimeSpan by)
    {
        Wall += by;
        Ticks += by.Ticks;
    }
}
