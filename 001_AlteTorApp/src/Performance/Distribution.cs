namespace AlteTor.App.Performance;

/// <summary>Every sample a run has seen, kept — not a rolling window. A rolling window is a windowed
/// mean in disguise, and the one thing a mean is bad at is a spike: under a continuous broadcast the
/// cost of one frame is a number you never read, and a long run's worst moment is exactly the answer
/// to "is this ready". The distribution costs eight bytes per sample.</summary>
public sealed class Distribution
{
    private readonly List<double> _values = new(256);
    private double _sum;
    private bool _sorted = true;

    public int Count => _values.Count;

    /// <summary>The worst single sample.</summary>
    public double Max { get; private set; } = double.NaN;

    public double Mean => _values.Count == 0 ? double.NaN : _sum / _values.Count;

    /// <summary>A sample that is not a finite number is dropped here rather than counted, because it
    /// is never true and would otherwise be the one sample the worst case reports.</summary>
    public void Add(double value)
    {
        if (!double.IsFinite(value)) return;
        // Adds in ascending order keep the list sorted, so Percentile can skip the sort.
        if (_values.Count > 0 && value < _values[^1]) _sorted = false;
        _values.Add(value);
        _sum += value;
        // Max starts as NaN, and Math.Max with NaN returns NaN, so the first sample has to be
        // assigned directly.
        Max = _values.Count == 1 ? value : Math.Max(Max, value);
    }

    /// <summary>Nearest rank: the smallest sample with at least p% of the sorted run at or below it.
    /// Interpolation buys nothing at the tail, where it is wrong — a percentile is one of the
    /// samples, not a midpoint the frame never ran at.</summary>
    public double Percentile(double p)
    {
        if (!(p > 0 && p <= 1)) throw new ArgumentOutOfRangeException(nameof(p), p, "A percentile is over 0 and at most 1.");
        if (_values.Count == 0) return double.NaN;
        // The sort happens in place, which puts the largest sample last. That keeps the comparison
        // in Add against the last element correct.
        if (!_sorted) { _values.Sort(); _sorted = true; }
        // With 10 samples, p = 0.95 gives rank ceil(9.5) = 10, the worst sample. p = 0.5 gives
        // rank 5. Clamp keeps the index inside the list.
        var rank = (int)Math.Ceiling(p * _values.Count);
        return _values[Math.Clamp(rank, 1, _values.Count) - 1];
    }

    public void Clear()
    {
        _values.Clear();
        _sum = 0;
        _sorted = true;
        Max = double.NaN;
    }
}
