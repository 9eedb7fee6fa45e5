namespace AlteTor.App.Performance;

/// <summary>The frames the loop drew, by when they were and how long their period was, kept for a number of seconds.</summary>
public sealed class RecentFrames(double window = RecentFrames.DefaultWindowSeconds, int capacity = RecentFrames.DefaultCapacity)
{
    public const double DefaultWindowSeconds = 60;
    /// <summary>
    /// At 60 FPS, 16384 entries hold about 273 s. Above about 273 FPS, the ring rather than the 60
    /// s window limits the summary.
    /// </summary>
    public const int DefaultCapacity = 16384;

    private readonly record struct Entry(double At, LoopSample Sample, double PeriodMs);

    /// <summary>A ring, and an upper bound not a record.</summary>
    private readonly Entry[] _entries = new Entry[capacity];

    private int _next;
    private int _count;

    public void Add(double atSeconds, LoopSample sample, double framePeriodMs)
    {
        _entries[_next] = new Entry(atSeconds, sample, framePeriodMs);
        // Once the ring is full, the oldest entry is overwritten, and the count stays at the
        // capacity.
        _next = (_next + 1) % _entries.Length;
        _count = Math.Min(_count + 1, _entries.Length);
    }

    /// <summary>The frames from the window's seconds (the window it was built with) before
    /// <paramref name="nowSeconds"/>, summed, the way a <see cref="LoopMeter"/> sums the steady state.</summary>
    public LoopSummary Summary(double nowSeconds)
    {
        var meter = new LoopMeter();
        // Entries go from oldest to newest, so the meter sees them in the order they were added.
        for (var i = _count; i >= 1; i--)
        {
            // This is the i-th most recent entry. The added length keeps the index non-negative,
            // since % can be negative in C#. For example, with _next 0 and length 16384, i = 1
            // gives 16383.
            var entry = _entries[((_next - i) % _entries.Length + _entries.Length) % _entries.Length];
            if (nowSeconds - entry.At <= window)
                meter.Add(entry.Sample, entry.PeriodMs);
        }

        return meter.Summary();
    }
}
