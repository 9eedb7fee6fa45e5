using AlteTor.Stage;

namespace AlteTor.App.Performance;

/// <summary>
/// One pass of the wake loop, measured from the inside: whether a frame was produced, and what it cost the machine.
/// </summary>
/// <remarks>
/// The interval is how long the producer actually waited, not how long it meant to. On Windows a parked wait may
/// exceed its deadline by a whole scheduler quantum, so the interval is what paced the frame rather than the
/// refresh times it.
/// <para>
/// The producer and the draw run on unrelated threads with no handshake between them, so the two sides
/// legitimately run different loops; the sample is taken on the producer's side.
/// </para>
/// </remarks>
public readonly record struct LoopSample(double IntervalMs, bool Drawn, bool StageRendered, long AllocatedBytes, double GcPauseMs);

/// <summary>What a run did to the machine, over the whole run rather than per second.</summary>
public sealed record LoopSummary(
    double Seconds,
    int Loops,
    int Drawn,
    int DrawnWithoutStageFrame,
    double FrameP50Ms,
    double FrameP95Ms,
    double FrameP99Ms,
    double FrameMaxMs,
    int Deadlines,
    int MissedDeadlines,
    int Hitches,
    double AllocatedMeanBytes,
    long AllocatedMaxBytes,
    long IdleAllocatedBytes,
    double GcPauseMs,
    double GcPauseMaxMs)
{
    /// <summary>
    /// With no seconds recorded, both rates read 0 instead of dividing by zero.
    /// </summary>
    public double LoopsPerSecond => Seconds > 0 ? Loops / Seconds : 0;
    public double DrawnPerSecond => Seconds > 0 ? Drawn / Seconds : 0;
}

/// <summary>
/// Measures the wake loop's own behaviour: where the frame intervals lie and which deadlines they missed, how much
/// each drawn frame allocated (and how much an idle loop still did), and how often the machine was caught collecting.
/// </summary>
public sealed class LoopMeter
{
    /// <summary>The interval above which a drawn frame counts as a hitch rather than ordinary scheduler jitter.</summary>
    public const double HitchMs = 50;

    private readonly Distribution _frames = new();
    private bool _lastDrawn;

    private double _seconds;
    private int _loops, _drawn, _withoutStage, _deadlines, _missed, _hitches;
    private long _allocated, _mostAllocated, _idleAllocated;
    private double _pause, _longestPause;

    /// <summary>
    /// One pass of the wake loop, whether or not it produced a frame.
    /// </summary>
    /// <param name="sample">What the pass cost.</param>
    /// <param name="framePeriodMs">The frame period the run was paced at.</param>
    public void Add(LoopSample sample, double framePeriodMs)
    {
        // Seconds are summed from the measured intervals of every pass, idle ones included, rather
        // than read from a clock, so the rates cover exactly the passes added.
        _seconds += sample.IntervalMs / 1000d;
        _loops++;
        // GC pauses accumulate on every pass, drawn or not.
        _pause += sample.GcPauseMs;
        _longestPause = Math.Max(_longestPause, sample.GcPauseMs);

        if (!sample.Drawn)
        {
            // The proof that the idle engine is idle: a parked loop allocates nothing, and a busy one still does, so
            // the two are told apart by what the loops that drew nothing cost.
            _idleAllocated += sample.AllocatedBytes;
            _lastDrawn = false;
            return;
        }

        _drawn++;
        // Only drawn passes enter the distribution, so the percentiles describe frame intervals
        // and ignore the length of idle waits.
        _frames.Add(sample.IntervalMs);
        // The mean divides by drawn passes only. Idle allocation is kept apart in its own total.
        _allocated += sample.AllocatedBytes;
        _mostAllocated = Math.Max(_mostAllocated, sample.AllocatedBytes);
        // A pass drawn without a stage frame still counts as drawn and still adds to the
        // allocation totals.
        if (!sample.StageRendered) _withoutStage++;

        // This is checked before the deadline test, so the first frame after a lull can count as a
        // hitch without counting as a missed deadline. An interval of exactly 50 ms is not a
        // hitch.
        if (sample.IntervalMs > HitchMs) _hitches++;

        // A pass only owed a frame if the previous pass ended with one: a lull in the source does not become a run
        // of "missed" deadlines merely because the machine was not waiting for frames that were never coming.
        if (_lastDrawn)
        {
            _deadlines++;
            if (PresentationDeadline.Missed(sample.IntervalMs, framePeriodMs)) _missed++;
        }

        _lastDrawn = true;
    }

    /// <summary>What has been observed.</summary>
    public LoopSummary Summary() => new(
        _seconds, _loops, _drawn, _withoutStage,
        _frames.Percentile(0.50), _frames.Percentile(0.95), _frames.Percentile(0.99), _frames.Max,
        _deadlines, _missed, _hitches,
        _drawn == 0 ? 0 : (double)_allocated / _drawn, _mostAllocated, _idleAllocated,
        _pause, _longestPause);

    /// <summary>Reset what has been observed, ready for a fresh measurement.</summary>
    public void Reset()
    {
        _frames.Clear();
        _seconds = 0;
        _loops = _drawn = _withoutStage = _deadlines = _missed = _hitches = 0;
        _allocated = _mostAllocated = _idleAllocated = 0;
        _pause = _longestPause = 0;
    }
}
