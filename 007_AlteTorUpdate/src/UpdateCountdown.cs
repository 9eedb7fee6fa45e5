using System.Globalization;

namespace AlteTor.Update;

/// <summary>
/// The numbers the update screen shows: the time remaining and the delay before a download starts.
/// </summary>
public static class UpdateCountdown
{
    /// <summary>
    /// The longest an update is ever delayed before it is downloaded: a ceiling on a
    /// delay, never a time to be there.
    /// </summary>
    public static readonly TimeSpan MaximumDownloadStartDelay = TimeSpan.FromSeconds(60);

    /// <summary>"4:12" under an hour and "1:04:12" at or above one.</summary>
    public static string Format(TimeSpan remaining)
    {
        // Example: 3852 s gives "1:04:12"; 252 s gives "4:12".
        var total = Seconds(remaining);
        var hours = total / 3600;
        var minutes = (total % 3600) / 60;
        var seconds = total % 60;
        return hours > 0
            ? string.Create(CultureInfo.InvariantCulture, $"{hours}:{minutes:00}:{seconds:00}")
            : string.Create(CultureInfo.InvariantCulture, $"{minutes}:{seconds:00}");
    }

    /// <summary>
    /// The value the screen shows. Rounded up, not down: "0:00" shown while the download is still
    /// going reads as done.
    /// </summary>
    public static long Seconds(TimeSpan remaining)
        => remaining <= TimeSpan.Zero ? 0 : (long)Math.Ceiling(remaining.TotalSeconds);

    /// <summary>
    /// How long the download of a version waits after it is announced: the given random value in
    /// [0, 1) spread over the whole of the maximum delay, so that not every install
    /// downloads at the same moment.
    /// </summary>
    public static TimeSpan DownloadStartDelay(double random)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(random, 0, nameof(random));
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(random, 1, nameof(random));
        // Example: 0.5 gives 30 s. Because 1 is excluded, the full 60 s is never reached.
        return MaximumDownloadStartDelay * random;
    }
}
