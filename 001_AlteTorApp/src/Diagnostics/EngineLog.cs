using System.Text.RegularExpressions;

namespace AlteTor.App.Diagnostics;

/// <summary>
/// The engine's own errors, read out of the log file that one launch left behind.
///
/// The engine rotates its log to a dated file on restart, so the launch that just ended is the newest
/// rotated file written since it started. When that launch crashed, the report gets the crash tail
/// together with the errors that came before it.
/// </summary>
internal static partial class EngineLog
{
    /// <summary>
    /// How many errors from before the crash to keep, taken from the end.
    /// </summary>
    public const int ErrorsBeforeTheCrash = 5;

    /// <summary>
    /// How many errors to keep when the log holds no crash, taken from the end.
    /// </summary>
    public const int LastErrors = 10;

    /// <summary>
    /// How many lines one entry may hold. Lines past this are dropped rather than carried into the report.
    /// </summary>
    public const int MaxEntryLines = 60;

    /// <summary>
    /// How much of the file to read from the end: 256 KiB.
    /// </summary>
    private const long TailBytes = 256L * 1024;

    /// <summary>
    /// The divider that may sit directly before the crash banner. When present, it belongs to the crash.
    /// </summary>
    private const string Separator = "================================================================";

    /// <summary>
    /// The lines at the end of the newest log beside <paramref name="currentLog"/> that was written after
    /// <paramref name="startedAt"/>. The current log itself is never the one read. Null when there is no
    /// such file or it cannot be read.
    /// </summary>
    public static IReadOnlyList<string>? Of(string? currentLog, DateTimeOffset startedAt)
    {
        string? logFolder = currentLog is null ? null : Path.GetDirectoryName(currentLog);
        // A bare file name gives an empty folder, which is treated as no folder.
        if (logFolder is null || logFolder.Length == 0)
        {
            return null;
        }

        try
        {
            if (!Directory.Exists(logFolder))
            {
                return null;
            }

            string current = Path.GetFileName(currentLog!);
            string stem = Path.GetFileNameWithoutExtension(currentLog!);
            string extension = Path.GetExtension(currentLog!);

            // The pattern also matches the current log, so it is excluded by name. Only files last
            // written after the launch started count, and the newest of them wins.
            string? file = Directory.GetFiles(logFolder, stem + "*" + extension)
                .Where(path => !string.Equals(Path.GetFileName(path), current, StringComparison.Ordinal))
                .Select(path => (path, date: File.GetLastWriteTimeUtc(path)))
                .Where(file => file.date > startedAt.UtcDateTime)
                .OrderByDescending(file => file.date)
                .Select(file => file.path)
                .FirstOrDefault();

            return file is null ? null : CrashEvidence.TailLines(file, TailBytes);
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// The engine errors to report, joined into one block.
    ///
    /// If the log holds a crash banner, the result is the last <see cref="ErrorsBeforeTheCrash"/> errors
    /// before it, followed by everything from the banner (with its divider) to the last non-blank line.
    ///
    /// If there is no crash, the result is the last <see cref="LastErrors"/> errors instead. It is null
    /// when there are none, or when errors are not wanted.
    /// </summary>
    public static string? ErrorOf(IReadOnlyList<string> lines, bool withErrors)
    {
        // Find the last crash banner.
        int crash = -1;
        // Scanning from the end finds the last banner when the log holds several.
        for (int index = lines.Count - 1; index >= 0; index--)
        {
            if (lines[index].Contains("Program crashed", StringComparison.Ordinal))
            {
                crash = index;
                break;
            }
        }

        // Without a crash, the last errors are all there is to report.
        if (crash < 0)
        {
            List<List<string>> entries = withErrors
                ? [.. Errors(lines).TakeLast(LastErrors)]
                : [];
            return entries.Count == 0 ? null : string.Join('\n', entries.SelectMany(entry => entry));
        }

        // Trailing blank lines are not part of the crash.
        int last = lines.Count;
        // The banner line holds text, so this stops on it at the latest. The crash block therefore
        // always keeps at least the banner.
        while (last > crash && string.IsNullOrWhiteSpace(lines[last - 1]))
        {
            last--;
        }

        // The divider line is kept with the crash block. The crash > 0 check keeps the lookup
        // inside the list when the banner is the first line.
        int start = crash > 0 && lines[crash - 1].Trim() == Separator
            ? crash - 1
            : crash;

        // Errors are taken only from before the divider or banner, so nothing in the crash block
        // is counted twice.
        IEnumerable<List<string>> before = withErrors
            ? Errors(lines.Take(start)).TakeLast(ErrorsBeforeTheCrash)
            : Array.Empty<List<string>>();

        // Unlike the branch with no crash, this never returns null, even when no errors are
        // wanted.
        return string.Join('\n', before
            .SelectMany(entry => entry)
            .Concat(lines.Skip(start).Take(last - start)));
    }

    /// <summary>
    /// The errors in <paramref name="lines"/>, in order. Each one is its header line followed by the lines
    /// that continue it. Errors that carry one of our own tags are left out (see <see cref="IsOurs"/>).
    /// </summary>
    private static IEnumerable<List<string>> Errors(IEnumerable<string> lines)
    {
        List<string>? entry = null;
        bool located = false;

        foreach (string line in lines)
        {
            // An indented line always continues the open entry. An unindented one continues it only until
            // the entry has its "at:" location line.
            bool indented = line.Length > 0 && (line[0] == ' ' || line[0] == '\t');

            // A blank line or a new error or warning always closes the open entry. Otherwise a
            // line joins it if it is indented, or if no indented "at: " line has been seen yet.
            if (entry is not null && !IsMessage(line) && !string.IsNullOrWhiteSpace(line)
                && (indented || !located))
            {
                // Bounded: lines past the limit are dropped.
                if (entry.Count < MaxEntryLines)
                {
                    entry.Add(line);
                }
                // Only an indented "at: " line marks the entry as located. After that, the next
                // unindented line closes it.
                located |= indented && line.TrimStart().StartsWith("at: ", StringComparison.Ordinal);
                continue;
            }

            // This line did not continue the entry, so the entry is finished here. The same line
            // may then start the next entry below.
            if (entry is not null)
            {
                if (!IsOurs(entry[0]))
                {
                    yield return entry;
                }
                entry = null;
            }

            if (IsError(line))
            {
                entry = [line];
                located = false;
            }
        }

        // The last entry has no following line to close it, so it is flushed here.
        if (entry is not null && !IsOurs(entry[0]))
        {
            yield return entry;
        }
    }

    /// <summary>
    /// Whether an error is one of ours. Ours are <c>ERROR:</c> lines tagged with a bracketed code of
    /// lowercase letters and digits, joined by hyphens.
    /// </summary>
    private static bool IsOurs(string head) => OurHead().IsMatch(head);

    /// <summary>
    /// For example, "ERROR: [net-42] timeout" matches. "ERROR: [Net] timeout" and "ERROR: [net-]
    /// timeout" do not.
    /// </summary>
    [GeneratedRegex("^ERROR: \\[[a-z0-9]+(?:-[a-z0-9]+)*\\] ")]
    private static partial Regex OurHead();

    /// <summary>
    /// Whether a line starts a message of its own: an error or a warning.
    /// </summary>
    private static bool IsMessage(string line) =>
        IsError(line) || line.StartsWith("WARNING:", StringComparison.Ordinal)
        || line.StartsWith("USER WARNING:", StringComparison.Ordinal)
        || line.StartsWith("SCRIPT WARNING:", StringComparison.Ordinal);

    /// <summary>
    /// Whether a line starts an error: <c>ERROR:</c>, <c>USER ERROR:</c>, <c>SCRIPT ERROR:</c> or
    /// <c>FATAL:</c>.
    /// </summary>
    private static bool IsError(string line) =>
        line.StartsWith("ERROR:", StringComparison.Ordinal)
        || line.StartsWith("USER ERROR:", StringComparison.Ordinal)
        || line.StartsWith("SCRIPT ERROR:", StringComparison.Ordinal)
        || line.StartsWith("FATAL:", StringComparison.Ordinal);
}
