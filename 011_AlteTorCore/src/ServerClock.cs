namespace AlteTor.Core;

/// <summary>
/// The server's clock, as measured locally.
///
/// Each sample takes the reply's server time, corrected for the transit
/// measured on this machine, and keeps the offset from the local stopwatch.
/// The estimate is the median of the last five samples: one slow round
/// trip, one paused thread or one GC pause shifts a single sample and is
/// outvoted. The stopwatch is monotonic, so the estimate survives a change
/// of the wall clock underneath it.
/// </summary>
public sealed class ServerClock
{
    /// <summary>Enough to outvote one outlier each way.</summary>
    public const int Samples = 5;

    private readonly TimeProvider _time;
    private readonly long _start;
    private readonly long[] _serverTicksAtStart = new long[Samples];
    private readonly long[] _sorted = new long[Samples];
    private int _count;
    private int _next;
    private bool _stale;

    public ServerClock(TimeProvider time)
    {
        ArgumentNullException.ThrowIfNull(time);
        _time = time;
        _start = time.GetTimestamp();
    }

    /// <summary>
    /// While stale, Now still answers from the old samples; only this flag reports the loss.
    /// </summary>
    public bool IsSynchronized => _count > 0 && !_stale;

    /// <summary>The server's clock <em>now</em>, estimated locally.</summary>
    public DateTimeOffset Now => _count == 0
        ? _time.GetUtcNow()
        : new DateTimeOffset(MedianServerTicksAtStart() + ElapsedTicks(), TimeSpan.Zero);

    /// <summary>
    /// Exposed as a time provider so the panel lifetime can step on the shared
    /// schedule without knowing that the source is the server.
    /// </summary>
    public TimeProvider AsTimeProvider() => new ServerTime(this);

    public void AddSample(DateTimeOffset serverTime, TimeSpan roundTrip)
    {
        // After MarkStale, the next sample discards every earlier one, so the median is built only
        // from samples taken after the resync. IsSynchronized turns true again from here.
        if (_stale)
        {
            _count = 0;
            _next = 0;
            _stale = false;
        }

        // The sent value is backdated by the outbound transit, taken as half
        // the round trip.
        long transit = roundTrip > TimeSpan.Zero ? roundTrip.Ticks / 2 : 0;
        // Stored as the server time at the moment the stopwatch started, so Now only has to add
        // elapsed ticks. For example, server 1000 plus transit 20 at elapsed 300 stores 720.
        _serverTicksAtStart[_next] = serverTime.UtcTicks + transit - ElapsedTicks();
        // Ring buffer: once five samples are held, each new one overwrites the oldest.
        _next = (_next + 1) % Samples;
        _count = Math.Min(_count + 1, Samples);
    }

    public event Action? ResyncNeeded;

    public void MarkStale()
    {
        _stale = true;
        ResyncNeeded?.Invoke();
    }

    private long ElapsedTicks() => _time.GetElapsedTime(_start).Ticks;

    private long MedianServerTicksAtStart()
    {
        // Only the filled slots are sorted, in a scratch copy, so the ring order of the stored
        // samples is left undisturbed.
        Array.Copy(_serverTicksAtStart, _sorted, _count);
        Array.Sort(_sorted, 0, _count);
        int middle = _count / 2;
        return _count % 2 == 1
            ? _sorted[middle]
            : _sorted[middle - 1] + (_sorted[middle] - _sorted[middle - 1]) / 2;
    }

    private sealed class ServerTime(ServerClock clock) : TimeProvider
    {
        public override DateTimeOffset GetUtcNow() => clock.Now;
    }
}
