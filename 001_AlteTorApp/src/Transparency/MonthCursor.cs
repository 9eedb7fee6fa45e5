using System.Globalization;

namespace AlteTor.App.Transparency;

/// <summary>The YYYY-MM calendar-month arithmetic behind the TRANSP240
/// preview paging (CNT570 D5) — pure, host-tested here; the banner keeps
/// no DateTime of its own.</summary>
public static class MonthCursor
{
    /// <summary>
    /// Parsing and writing share one invariant format, so a written month always parses back.
    /// </summary>
    private const string Format = "yyyy-MM";

    /// <summary>The month before.</summary>
    public static string Previous(string month) => Write(Parse(month).AddMonths(-1));

    /// <summary>The month after.</summary>
    public static string Next(string month) => Write(Parse(month).AddMonths(1));

    /// <summary>The newest month a preview tour may ask about: the last
    /// month that has ended in the Gregorian calendar — calendar months end
    /// at 00:00 UTC, matching the server's aggregation boundary exactly.</summary>
    public static string LastEnded(DateTimeOffset now)
    {
        var utc = now.UtcDateTime;
        // The current month is taken in UTC, so a local time early on the first of a month in a
        // zone ahead of UTC still counts as the month before.
        return Write(new DateOnly(utc.Year, utc.Month, 1).AddMonths(-1));
    }

    /// <summary>True when <paramref name="month"/> lies after
    /// <paramref name="other"/>; forward paging stops at last-ended (CNT625).</summary>
    public static bool After(string month, string other) =>
        Parse(month).CompareTo(Parse(other)) > 0;

    /// <summary>
    /// The input must match yyyy-MM exactly, or ParseExact throws.
    /// </summary>
    private static DateOnly Parse(string month) =>
        DateOnly.ParseExact(month ?? "", Format,
            CultureInfo.InvariantCulture, DateTimeStyles.None);

    private static string Write(DateOnly month) =>
        month.ToString(Format, CultureInfo.InvariantCulture);
}
