using AlteTor.Stage;

namespace AlteTor.App.Performance;

/// <summary>
/// Folds the per-tick samples into per-interval summaries: frames per
/// second, model milliseconds, and how many frames hit their deadline.
/// </summary>
public sealed class StageMeter
{
    private readonly Distribution _model = new();

    private double _seconds;
    private int    _frames;

    // The deadline is measured on the previous frame: whether the next
    // one arrived on time.
    private double _sinceFrame;
    private int    _deadlines;
    private int    _missed;

    // The rate of the frame measured, so a Fast frame's deadline is not
    // judged against a Slow one's.
    private StageRate? _rateOfLastFrame;

    // The ways the scale can go, so the reading can say whether the
    // presenter found its level. The scale is unset to start with: it has
    // chosen nothing.
    private double? _scale;
    private int _scaleChanges;
    private double _scaleMax = double.NaN;

    // The rate of the sample measured last: whether the World is keeping
    // its own pace or running dry.
    private StageRate _rate = StageRate.Stopped;

    public void Add(StageSample sample)
    {
        _seconds += sample.IntervalMs / 1000d;
        // Keeps adding across unrendered samples, so a frame's deadline covers every tick since
        // the last rendered frame.
        _sinceFrame += sample.IntervalMs;
        _rate = sample.Rate;

        // The first sample after construction only sets the scale. Later samples count as a change
        // only when they differ by more than 1e-6.
        if (_scale is { } scale && Math.Abs(scale - sample.Scale) > 1e-6)
        {
            _scaleChanges++;
        }

        _scale = sample.Scale;
        _scaleMax = double.IsNaN(_scaleMax)
            ? sample.Scale
            : Math.Max(_scaleMax, sample.Scale);

        if (!sample.Rendered)
        {
            return;
        }

        _frames++;
        _model.Add(sample.ModelMs);

        // A deadline is judged only when the previous rendered frame ran at the same rate. The
        // first frame ever, and the first after a rate change, set the baseline without counting.
        if (_rateOfLastFrame == sample.Rate)
        {
            _deadlines++;
            if (PresentationDeadline.Missed(_sinceFrame, sample.PeriodMs))
            {
                _missed++;
            }
        }

        _rateOfLastFrame = sample.Rate;
        _sinceFrame = 0;
    }

    /// <summary>
    /// With no sample yet, the scale reads 1. When no sample has arrived since Reset, the maximum
    /// falls back to the last scale.
    /// </summary>
    public StageSummary Summary() => new(
        _seconds,
        _frames,
        _deadlines,
        _missed,
        _model.Mean,
        _model.Max,
        _rate,
        _scale ?? 1,
        _scaleChanges,
        double.IsNaN(_scaleMax) ? _scale ?? 1 : _scaleMax);

    /// <summary>
    /// The scale, the rates and the time since the last frame carry over, so the next interval's
    /// first frame can be judged against this one's last.
    /// </summary>
    public void Reset()
    {
        _model.Clear();
        _seconds      = 0;
        _frames       = 0;
        _deadlines    = 0;
        _missed       = 0;
        _scaleChanges = 0;
        _scaleMax     = double.NaN;
    }
}

/// <summary>
/// What the last interval measured.
/// </summary>
public sealed record StageSummary(
    double Seconds,
    int    Frames,
    int    Deadlines,
    int    MissedDeadlines,
    double ModelMeanMs,
    double ModelMaxMs,
    StageRate Rate,
    double Scale,
    int    ScaleChanges,
    double ScaleMax)
{
    /// <summary>
    /// Frames per second, over the clock the software asked for rather
    /// than the clock it got. An interval in which every scene was kept
    /// back ran at zero.
    /// </summary>
    public double FramesPerSecond => Seconds > 0 ? Frames / Seconds : 0;
}
