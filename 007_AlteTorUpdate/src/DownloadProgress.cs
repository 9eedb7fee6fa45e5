using AlteTor.UpdateKit;

namespace AlteTor.Update;

/// <summary>One moment of a download for the screen to show.</summary>
public sealed record DownloadProgress(long Received, long Total, TimeSpan? Remaining)
{
    /// <summary>
    /// Clamped to 100 when Received exceeds Total, and 100 for an empty download. 50 of 200 gives
    /// 25.
    /// </summary>
    public int Percent => Total <= 0 ? 100 : (int)Math.Min(100, Received * 100 / Total);
}

/// <summary>
/// Turns raw byte counts into something worth showing: a fixed number of
/// reports per minute and a remaining time that judges the whole download by
/// recent speed — a slow patch at the start must not make the rest of it look
/// slow, and a final burst of cache speed must not promise it was instant.
/// </summary>
public sealed class ProgressMeter
{
    /// <summary>Keeps more than the last couple of seconds or small files would jitter.</summary>
    public static readonly TimeSpan Window = TimeSpan.FromSeconds(10);

    private readonly TimeProvider _time;
    private readonly long _total;
    private readonly Action<DownloadProgress> _report;
    private readonly Queue<(long At, long Received)> _samples = new();
    /// <summary>
    /// The sentinel marks "never reported", so the first call always reports.
    /// </summary>
    private long _lastReport = long.MinValue;

    public ProgressMeter(TimeProvider time, long total, Action<DownloadProgress> report)
    {
        ArgumentNullException.ThrowIfNull(time);
        ArgumentNullException.ThrowIfNull(report);

        _time = time;
        _total = total;
        _report = report;
    }

    /// <summary>
    /// Cheap to call for every block received — reporting only happens when the
    /// last one was at least <see cref="ArchiveDownloader.ProgressInterval"/>
    /// ago or when <paramref name="force"/> marks a stage change.
    /// </summary>
    public void Update(long received, bool force = false)
    {
        var now = _time.GetTimestamp();
        // Every block is sampled, reported or not, so the speed reflects all of them.
        _samples.Enqueue((now, received));
        // At least two samples stay, so the oldest is always available as the baseline for the
        // estimate.
        while (_samples.Count > 2 && _time.GetElapsedTime(_samples.Peek().At, now) > Window)
            _samples.Dequeue();

        if (!force && _lastReport != long.MinValue && _time.GetElapsedTime(_lastReport, now) < ArchiveDownloader.ProgressInterval)
            return;

        _lastReport = now;
        _report(new DownloadProgress(received, _total, Remaining(now, received)));
    }

    private TimeSpan? Remaining(long now, long received)
    {
        var (at, was) = _samples.Peek();
        var elapsed = _time.GetElapsedTime(at, now);
        var gained = received - was;

        // With under a second of history or no progress there is no estimate rather than a wild or
        // divide-by-zero one.
        if (elapsed < TimeSpan.FromSeconds(1) || gained <= 0)
            return null;

        var left = Math.Max(0, _total - received);
        // 30 MB left after gaining 20 MB in 10 s gives 2 MB/s, so 15 s, rounded up to whole
        // seconds.
        return TimeSpan.FromSeconds(Math.Ceiling(left / (gained / elapsed.TotalSeconds)));
    }
}
