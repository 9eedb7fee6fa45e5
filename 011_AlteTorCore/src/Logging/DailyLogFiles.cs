using System.Text;

namespace AlteTor.Core.Logging;

/// <summary>The log written to the player's machine: one file per day, UTF-8 without a byte-order mark,
/// kept for a week and capped in total size.</summary>
public sealed class DailyLogFiles : ILogSink, IDisposable
{
    private const string Prefix = "client-";
    private const string Extension = ".log";

    public const int KeepDays = 7;
    /// <summary>
    /// 52,428,800 bytes across all the day files together, not per file.
    /// </summary>
    public const long MaxBytes = 50L * 1024 * 1024;
    public static readonly TimeSpan RetryOpenAfter = TimeSpan.FromMinutes(1);
    private static readonly UTF8Encoding Utf8 = new(encoderShouldEmitUTF8Identifier: false);

    /// <summary>The last line of a file that reached its cap: at the cap the log says so and stops for
    /// the day.</summary>
    private const string CapMessage = "The log files reached their cap: the rest of today's lines are dropped.";


    private readonly string _folder;
    private readonly long _maxBytes;
    /// <summary>The cap line's own size, measured once on a fixed time.</summary>
    private readonly int _noticeBytes;

    private FileStream? _file;
    private DateOnly _day;

    /// <summary>Bytes in today's file.</summary>
    private long _todayBytes;

    /// <summary>Bytes in the files of earlier days, counted whenever today's file is opened.</summary>
    private long _olderBytes;
    private bool _capped;
    private bool _disposed;

    /// <summary>Earliest time another open may be tried after a failed one, so a folder that cannot be
    /// opened is not retried on every write.</summary>
    private DateTimeOffset _retryAt = DateTimeOffset.MinValue;

    public DailyLogFiles(string folder, long maxBytes = MaxBytes)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxBytes);
        _folder = Path.GetFullPath(folder);
        _maxBytes = maxBytes;
        // The cap check reserves this many bytes for the notice, which assumes the notice is the
        // same length whatever its time.
        _noticeBytes = CapNotice(DateTimeOffset.UnixEpoch).Length;
    }

    /// <summary>The file a day's log is written to.</summary>
    public static string FileName(DateOnly day) => Prefix + day.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture) + Extension;

    public void Write(LogEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        if (_disposed)
        {
            return;
        }

        // Days are UTC, so a new file starts at midnight UTC.
        DateOnly day = DateOnly.FromDateTime(entry.Time.UtcDateTime);
        if (_file is null || day != _day)
        {
            // A failed open is not retried on every write.
            if (_file is null && day == _day && entry.Time < _retryAt)
            {
                return;
            }

            // A new day is opened at once, even before _retryAt.
            Open(day, entry.Time);
            if (_file is null)
            {
                return; // The folder could not be opened; the log never kills the game.
            }
        }

        if (_capped)
        {
            return;
        }

        byte[] line = Utf8.GetBytes(LogLines.Json(entry) + "\n");
        // Room for the notice is always kept, so it still fits after the last line. With a cap of
        // 1000, 600 bytes in older files, 300 today, a 50-byte line and an 80-byte notice, the
        // total is 1030, which is over, so older files are deleted first.
        long needed = _todayBytes + line.Length + _noticeBytes;
        if (_olderBytes + needed > _maxBytes)
        {
            // Space is bought from the older days first; the notice is only written once there is none to buy.
            DeleteOlderFiles(needed);
        }

        // Still over, so the notice goes in place of the line and the rest of the day is dropped.
        if (_olderBytes + needed > _maxBytes)
        {
            _capped = true;
            line = CapNotice(entry.Time);
        }

        // Not null here: the branch above returns when the open fails.
        _file!.Write(line);
        _todayBytes += line.Length;
    }

    public void Flush()
    {
        _file?.Flush();
    }

    public void Dispose()
    {
        _disposed = true;
        _file?.Dispose();
        _file = null;
    }

    private byte[] CapNotice(DateTimeOffset time) =>
        Utf8.GetBytes(LogLines.Json(LogEntry.AboutTheLog(time, CapMessage, new LogField("capBytes", _maxBytes))) + "\n");

    private void Open(DateOnly day, DateTimeOffset now)
    {
        _file?.Dispose();
        _file = null;
        _day = day;
        // A new day starts open to writing. A reopened day takes its cap back from the file below.
        _capped = false;

        try
        {
            Directory.CreateDirectory(_folder);
            // Expired files are removed before the older days are counted.
            DeleteExpiredFiles(day);

            string path = Path.Combine(_folder, FileName(day));
            // Other processes may read, write and delete the file while it is open.
            _file = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
            _todayBytes = _file.Length;
            // Needs _todayBytes to be set above.
            _capped = EndsWithCapNotice(path);

            // The count is taken here and updated as files are removed.
            _olderBytes = 0;
            // Every dated file except today's counts, whatever its date.
            foreach ((FileInfo file, DateOnly fileDay) in LogFiles())
            {
                if (!string.Equals(file.FullName, path, StringComparison.Ordinal))
                {
                    _olderBytes += file.Length;
                }
            }
        }
        catch (IOException)
        {
            Failed(now);
        }
        catch (UnauthorizedAccessException)
        {
            Failed(now);
        }
    }

    private void Failed(DateTimeOffset now)
    {
        // The log never kills the game for want of a folder.
        _file?.Dispose();
        _file = null;
        _retryAt = now + RetryOpenAfter;
    }

    /// <summary>Whether today's file already closes with the cap notice, so a day that reached its cap
    /// stays closed when the file is opened again.</summary>
    /// <returns><see langword="true"/> when <paramref name="path"/> already closes with the cap notice.</returns>
    /// <param name="path"></param>
    private bool EndsWithCapNotice(string path)
    {
        // Too short to hold the notice.
        if (_todayBytes < _noticeBytes)
        {
            return false;
        }

        byte[] tail = new byte[_noticeBytes];
        using (FileStream file = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        {
            // Reads the last _noticeBytes bytes and tests them with Contains rather than equality.
            file.Seek(-_noticeBytes, SeekOrigin.End);
            file.ReadExactly(tail);
        }

        string marker = CapMessage;
        return Utf8.GetString(tail).Contains(marker, StringComparison.Ordinal);
    }

    /// <summary>Keeps a week: today and the six days before it.</summary>
    /// <param name="day"></param>
    private void DeleteExpiredFiles(DateOnly day)
    {
        // With KeepDays at 7, the oldest day kept is six days before day.
        DateOnly oldest = day.AddDays(-(KeepDays - 1));
        foreach ((FileInfo file, DateOnly fileDay) in LogFiles())
        {
            if (fileDay < oldest)
            {
                TryDelete(file);
            }
        }
    }

    private void DeleteOlderFiles(long todayNeeds)
    {
        List<(FileInfo File, DateOnly Day)> older = LogFiles();
        // Oldest first, so the newest days survive longest.
        older.Sort((a, b) => a.Day.CompareTo(b.Day));
        foreach ((FileInfo file, DateOnly day) in older)
        {
            // Stops once enough is freed.
            if (_olderBytes + todayNeeds <= _maxBytes)
            {
                return;
            }

            // The size is taken while the file is still there.
            long length = file.Length;
            // Today's file is never deleted. A file that cannot be deleted leaves the count as it
            // was.
            if (day != _day && TryDelete(file))
            {
                _olderBytes -= length;
            }
        }
    }

    private List<(FileInfo File, DateOnly Day)> LogFiles()
    {
        List<(FileInfo File, DateOnly Day)> files = [];
        foreach (FileInfo file in new DirectoryInfo(_folder).EnumerateFiles($"{Prefix}*{Extension}"))
        {
            // The part between prefix and extension. Names whose part is not a yyyyMMdd date are
            // skipped below.
            ReadOnlySpan<char> stamp = file.Name.AsSpan(Prefix.Length, file.Name.Length - Prefix.Length - Extension.Length);
            if (DateOnly.TryParseExact(stamp, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateOnly day))
            {
                files.Add((file, day));
            }
        }

        return files;
    }

    private static bool TryDelete(FileInfo file)
    {
        try
        {
            file.Delete();
            return true;
        }
        catch (IOException)
        {
            return false; // Still open by another process: it stays until it is closed.
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }
}
