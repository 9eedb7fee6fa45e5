namespace AlteTor.Core;

/// <summary>
/// The time every moving surface on the screen shares.
///
/// Everything that moves reads this instead of interpolating its own clock.
/// Only finite, positive steps advance the seconds; every tick counts a frame.
/// </summary>
public sealed class UiClock
{
    public double Seconds { get; private set; }
    public long Frame { get; private set; }

    public void Tick(double delta)
    {
        // NaN, infinities, zero and negative steps leave Seconds unchanged, so shared time never
        // runs backwards.
        if (double.IsFinite(delta) && delta > 0) Seconds += delta;
        Frame++;
    }
}
