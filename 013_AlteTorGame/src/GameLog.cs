using AlteTor.App;
using AlteTor.Core.Logging;
using ILogSink = AlteTor.Core.Logging.ILogSink;

namespace AlteTor.Game;

/// <summary>
/// The client's local data folder: one per channel, under Godot's cache dir.
/// </summary>
public static class LocalData
{
    /// <summary>The folder; no directory created by merely asking for it.</summary>
    public static string Folder(BuildChannel channel) =>
        System.IO.Path.Join(Godot.OS.GetCacheDir(), AppIdentity.UserDirName(channel));
}

/// <summary>
/// A log sink into the engine's own console: warnings and errors as the
/// engine's warnings and errors, everything else printed.
/// </summary>
public sealed class GodotLogSink : ILogSink
{
    /// <summary>
    /// The engine's console copes with text only, so the entry is flattened to one line before it
    /// is routed by level.
    /// </summary>
    public void Write(LogEntry entry)
    {
        string text = LogLines.Text(entry);
        switch (entry.Level)
        {
            case LogLevel.Warning:
                Godot.GD.PushWarning(text);
                break;
            case LogLevel.Error:
                Godot.GD.PushError(text);
                break;
            default:
                Godot.GD.Print(text);
                break;
        }
    }

    /// <summary>Nothing buffered: the engine writes through its own streams.</summary>
    public void Flush()
    {
    }
}

/// <summary>The client's log, wired for the host: on disk as daily files, in the
/// engine's console on editor and automated runs, and in the recent ring buffer
/// the report reads.</summary>
public static class GameLog
{
    /// <summary>The on-disk folder for the channel; no directory is created by merely asking.</summary>
    public static string Folder(BuildChannel channel) => System.IO.Path.Join(LocalData.Folder(channel), "logs");

    /// <summary>
    /// A started log for the session: debug on editor runs, info otherwise;
    /// editor and automated runs copy to Godot's console; only interactive
    /// launches write to the user's disk.
    /// </summary>
    public static ClientLog Start(BuildChannel channel, bool automated, RecentLogLines recent)
    {
        // Only development (editor) runs are verbose. Debug entries are dropped on every other channel,
        // automated runs included.
        bool verbose = channel == BuildChannel.Development;
        // The ring buffer is always a sink, so the report has recent lines even when nothing
        // reaches the disk or the console.
        var sinks = new List<ILogSink> { recent };
        if (verbose || automated)
        {
            sinks.Add(new GodotLogSink());
        }

        if (!automated)
        {
            // Automated runs never touch the user's disk. The figure passed here is 50 MiB, which
            // is 52,428,800 bytes.
            sinks.Add(new DailyLogFiles(Folder(channel), 50L * 1024 * 1024));
        }

        var log = new ClientLog(TimeProvider.System, sinks, verbose ? LogLevel.Debug : LogLevel.Info);
        // The writer is started before the log is handed back, so the first entries are not left
        // waiting.
        log.StartWriter();
        return log;
    }
}
