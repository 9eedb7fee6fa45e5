/*
 * Tests ClientLog feeding two sinks. DailyLogFiles writes one JSON line per entry into a file
 * named for the day, removes files more than six days old and stops at a byte cap. RecentLogLines
 * keeps the latest lines, and errors apart from them, in memory. Entries are queued and only reach
 * the sinks at Flush, already scrubbed. A fixed TestClock makes the timestamp and today's file
 * name known in advance.
 */
using AlteTor.Core.Logging;
using Xunit;

namespace AlteTor.Tests.Core;

public sealed class LogTests : IDisposable
{
    private static readonly DateTimeOffset Noon = new(2025, 3, 10, 12, 0, 0, TimeSpan.Zero);
    private readonly string _folder = Directory.CreateTempSubdirectory("core-log-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>
    /// The path of the file for the UTC day that lies the given number of days before Noon.
    /// </summary>
    private string Day(int daysAgo) =>
        Path.Combine(_folder, DailyLogFiles.FileName(DateOnly.FromDateTime(Noon.UtcDateTime).AddDays(-daysAgo)));

    [Fact]
    public void The_log_writes_a_daily_file_keeps_a_week_and_stops_at_its_cap()
    {
        // After the first flush the file from seven days back is gone and the one from six days
        // back remains.
        File.WriteAllText(Day(7), "old\n");
        File.WriteAllText(Day(6), "kept\n");
        using ClientLog log = new(new TestClock(Noon), [new DailyLogFiles(_folder, maxBytes: 1000)]);

        // Debug is below the minimum level, so only the Info entry reaches the file.
        log.Debug("test", "below the minimum");
        log.Info("test", "first line", new LogField("count", 3L));
        log.Flush();
        string[] lines = File.ReadAllLines(Day(0));
        // The time is written in UTC with milliseconds, and fields form a JSON object in which the
        // long 3 is written as a number.
        Assert.Equal("""{"time":"2025-03-10T12:00:00.000Z","level":"info","category":"test","message":"first line","fields":{"count":3}}""",
            Assert.Single(lines));
        Assert.False(File.Exists(Day(7)));
        Assert.True(File.Exists(Day(6)));

        for (int i = 0; i < 20; i++)
        {
            log.Info("test", "line " + i);
        }

        log.Flush();
        lines = File.ReadAllLines(Day(0));
        Assert.Contains("reached their cap", lines[^1]);
        Assert.DoesNotContain(lines, line => line.Contains("line 19"));
        // Space is bought from the older days before today's lines stop.
        Assert.False(File.Exists(Day(6)));
        Assert.True(new FileInfo(Day(0)).Length <= 1000);
    }

    [Fact]
    public void Lines_are_scrubbed_dropped_lines_reported_and_errors_kept_apart()
    {
        // Keeps the three newest lines; errors are read separately through Errors.
        RecentLogLines recent = new(linesKept: 3, linesSent: 1);
        using ClientLog log = new(new TestClock(Noon), [recent]);

        log.Info("auth", "signed in as ana@example.com", new LogField("token", "Bearer abc.def"));
        log.Flush();
        // The address in the message and the text after Bearer are replaced, and each field is
        // appended as name=value.
        Assert.EndsWith("signed in as [email] token=Bearer [token]", Assert.Single(recent.Lines()));

        log.Error("net", "refused", new InvalidOperationException("no"));
        // Together with the error, these entries are more than the queue holds before Flush; the
        // one lost entry is reported on a closing line ending in dropped=1.
        for (int i = 0; i <= ClientLog.QueueCapacity; i++)
        {
            log.Info("flood", "line");
        }

        log.Flush();
        // The error entry puts the exception's type and message on a new line after the category
        // and message.
        Assert.Contains("[net] refused\nSystem.InvalidOperationException: no", Assert.Single(recent.Errors()));
        Assert.EndsWith("dropped=1", recent.Lines()[^1]);
        Assert.Equal(3, recent.Lines().Count);
    }
}
