namespace AlteTor.Realtime;

// How long to wait before attempt N.
//
// The ceiling doubles per attempt from one second and stops at thirty seconds. The wait is
// half that ceiling plus a random share of the other half, so it never falls below half the
// ceiling and never exceeds the ceiling.
public static class ReconnectBackoff
{
    public static readonly TimeSpan Base = TimeSpan.FromSeconds(1);
    public static readonly TimeSpan Maximum = TimeSpan.FromSeconds(30);

    public static TimeSpan Ceiling(int attempt)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(attempt);
        // Clamping the exponent keeps the power finite; attempt 5 already gives 32000 ms, capped
        // to 30000.
        var milliseconds = Base.TotalMilliseconds * Math.Pow(2, Math.Min(attempt, 30));
        return TimeSpan.FromMilliseconds(Math.Min(Maximum.TotalMilliseconds, milliseconds));
    }

    public static TimeSpan Delay(int attempt, double random)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(random, 0.0);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(random, 1.0);
        var half = Ceiling(attempt) / 2.0;
        // Attempt 2, random 0.5: ceiling 4 s, half 2 s, wait 3 s.
        return half + half * random;
    }
}
