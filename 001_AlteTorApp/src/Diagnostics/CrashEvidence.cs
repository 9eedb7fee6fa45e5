using System.Collections.Immutable;
using System.Text.Json;
using AlteTor.Core.Logging;

namespace AlteTor.App.Diagnostics;

/// <summary>
/// The solid end of putting together what the collector never learned: the error
/// that was thrown, the log lines written around it, and the report those become.
///
/// A seam exists only where the outside world lives. The file reads and the clock
/// are the whole of it, and everything that decides what is reported over them is
/// plain, so a test puts a folder, a dated file and a time in and reads back exactly
/// what the player would send.
/// </summary>
internal static class CrashEvidence
{
    /// <summary>
    /// What a run that was closed, froze or lost power without saying anything is
    /// filed under, so it is grouped and counted like one that did rather than
    /// dropped for having nothing to report. The wording is the server's
    /// clientEvents.ts NoTraceReport, which a filter keying on it depends on
    /// character for character.
    /// </summary>
    public const string NoTrace =
        "The run ended without a clean exit and left no error or backtrace: it was "
        + "closed by force, froze, or the computer lost power.";

    /// <summary>
    /// How far back into a day's log to look for the lines around a crash. Far more
    /// than one run of the client writes, so a busy day still holds every line of a
    /// crash that happened now, while the read never has a whole log in memory.
    /// </summary>
    private const long LogTailBytes = 2 * 1024 * 1024;

    // How a log line opens, and how long the timestamp after that is.
    private const string TimePrefix = "{\"time\":\"";
    /// <summary>
    /// A line shorter than the prefix plus this many characters has no time, and is dropped by the
    /// filter in LinesOf.
    /// </summary>
    private const int TimestampLength = 24;

    /// <summary>
    /// What one crash is, before the platform it ran on is attached: the stack that
    /// was written down, and the log around the time of it.
    /// </summary>
    /// <param name="mark">The start of the run that ended in the crash.</param>
    /// <param name="options">Where it was found, and what knows the version and time.</param>
    /// <returns>Everything the collector needs but the platform.</returns>
    public static CrashRecord Gather(RunMark mark, CrashRecoveryOptions options)
    {
        // The window runs from the crashed run's start to this run's start, which is where the
        // crashed run's lines must end.
        IReadOnlyList<string> lines = LinesOf(mark.StartedAt, options.StartedAt, options.LogFolder);

        // The time the mark recorded for the crash when it has one. A run that
        // recorded none looks back to its own last log line, so it is not filed as
        // if it had just happened, and to its start when it has no lines either.
        DateTimeOffset occurredAt = mark.CrashedAt ?? (lines.Count > 0 ? TimeOf(lines[^1]) : null) ?? mark.StartedAt;

        // The saved error first, since it is what killed the run: then the trace the
        // engine printed, which that error usually no longer has, minus its message,
        // which is already the line above it.
        var parts = new List<string>();
        if (mark.Error is { } saved) parts.Add(saved);
        // May be null. Then only the saved error is reported, or NoTrace when there is none.
        IReadOnlyList<string>? runLog = EngineLog.Of(options.EngineLog, mark.StartedAt);
        // ErrorOf is told whether a saved error exists, so what it returns can depend on that.
        if (runLog is { } engineLog && EngineLog.ErrorOf(engineLog, mark.Error is null) is { } trace)
        {
            parts.Add("Godot log:\n" + ExceptionTrace.WithoutMessages(trace));
        }

        // Run through the same rule as the hand-typed reports, so a path or token the
        // trace happens to capture is not sent for being an exception rather than a
        // report someone typed.
        string stack = LogScrubber.Report(parts.Count == 0 ? NoTrace : string.Join("\n\n", parts));

        // The crashed run's version wins. This run's version is used only when the mark recorded
        // none.
        return new CrashRecord(mark.Version ?? options.Version, mark.StartedAt, occurredAt, stack, lines);
    }

    /// <summary>
    /// The log lines written from when the crashed session started until this one
    /// started, in chronological order, from the newest day file backwards, for at
    /// most seven days and keeping the last 500 lines.
    ///
    /// Both ends are cut to the millisecond, the resolution of the log's own
    /// timestamps, so a line written in the same millisecond as the start is kept.
    /// The start is inclusive and the end exclusive.
    /// </summary>
    private static IReadOnlyList<string> LinesOf(
        DateTimeOffset from, DateTimeOffset until, string folder)
    {
        // Cut to whole milliseconds: 12:00:00.1234567 becomes 12:00:00.123.
        from = Millisecond(from);
        until = Millisecond(until);

        var lines = new List<string>();
        // Days are UTC dates, walked from the end day back to the start day.
        DateOnly day = DateOnly.FromDateTime(from.UtcDateTime);
        DateOnly last = DateOnly.FromDateTime(until.UtcDateTime);
        // Reads at most seven files, and takes no new day once 500 lines are in. The last day
        // taken can still push the count past 500.
        for (int step = 0; last >= day && step < 7 && lines.Count < CrashRecord.MaxLogLines; last = last.AddDays(-1), step++)
        {
            string path = Path.Combine(folder, DailyLogFiles.FileName(last));
            try
            {
                if (File.Exists(path))
                {
                    // Prepended because each day read is older than the one before, which keeps
                    // the list oldest first. Lines with no readable time are dropped.
                    lines.InsertRange(0, TailLines(path, LogTailBytes)
                        .Where(line => TimeOf(line) is { } at && at >= from && at < until));
                }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // An unreadable day ends the walk, so older days are skipped rather than leaving a
                // gap between newer ones.
                break;
            }
        }

        // Keeps the newest 500.
        return lines.Count > CrashRecord.MaxLogLines ? lines[^CrashRecord.MaxLogLines..] : lines;
    }

    /// <summary>
    /// The timestamp written as a log line's opening field, or null for a line that
    /// does not open with one.
    /// </summary>
    private static DateTimeOffset? TimeOf(string line)
        => line.StartsWith(TimePrefix, StringComparison.Ordinal)
            && line.Length >= TimePrefix.Length + TimestampLength
                ? JsonFields.Parse(line.AsSpan(TimePrefix.Length, TimestampLength))
                : null;

    /// <summary>
    /// A time cut to the millisecond the report will show, so a lower bound compared
    /// against a line's recorded time cannot drop a line the report would keep.
    /// </summary>
    private static DateTimeOffset Millisecond(DateTimeOffset time)
        => new(time.UtcTicks - time.UtcTicks % TimeSpan.TicksPerMillisecond, TimeSpan.Zero);

    /// <summary>
    /// What is actually sent, from the evidence and which platform ran it. Split out
    /// from <see cref="Gather"/> because this is the part whose shape the server
    /// coerces, and the one worth comparing field for field with the reporter.
    /// </summary>
    /// <param name="crash">What is known before the platform is.</param>
    /// <param name="channel">The build channel this session ran.</param>
    /// <param name="platform">The platform the launcher published it for.</param>
    /// <returns>The report the client posts.</returns>
    public static Api.Reports.ClientReport Report(
        CrashRecord crash, BuildChannel channel, UpdateKit.UpdatePlatform platform)
    {
        double uptime = (crash.OccurredAt - crash.StartedAt).TotalSeconds;
        // A negative span leaves out the uptime fact rather than sending a negative one. A span of
        // 65.4567 s is sent as 65.457.
        Dictionary<string, double>? facts = uptime < 0 ? null : new(StringComparer.Ordinal)
        {
            ["uptimeSeconds"] = Math.Round(uptime, 3)
        };

        // The channel is sent in lower case.
        return new Api.Reports.ClientReport(
            Api.Reports.ClientReportKind.Crash, Guid.Empty,
            crash.Version,
            channel.ToString().ToLowerInvariant(),
            platform.Target,
            platform.Arch,
            crash.OccurredAt,
            crash.Stack,
            facts);
    }

    /// <summary>
    /// The final bytes of a log file as lines, dropping the first one read whenever
    /// the cut did not land exactly on a line start: a line cut in half is worse
    /// than a line missing, because it would report a log shape that never existed.
    /// Shared-read, so the load-time recovery attempt and the engine's own writes
    /// are never fought over.
    /// </summary>
    internal static IReadOnlyList<string> TailLines(string path, long bytes)
    {
        // Opened with shared read, write and delete, so a writer still holding the file is not
        // blocked.
        using var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // A 5 MB file with a 2 MB tail starts reading at 3 MB. A smaller file is read whole, from
        // 0.
        long start = Math.Max(0, stream.Length - bytes);
        stream.Seek(start, SeekOrigin.Begin);
        // A cut inside a multi-byte character only spoils the first line, which is dropped anyway.
        using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);
        var all = new List<string>();
        for (string? line; (line = reader.ReadLine()) is not null;) all.Add(line);
        // Any read that began past 0 loses its first line, even when the cut happens to fall on a
        // line start.
        return start > 0 && all.Count > 0 ? all[1..] : all;
    }
}
