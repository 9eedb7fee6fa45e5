namespace AlteTor.Core.Logging;

/// <summary>One line of the log as the sinks receive it: already scrubbed, with the error as text.</summary>
public sealed record LogEntry(
    DateTimeOffset Time,
    LogLevel Level,
    string Category,
    string Message,
    IReadOnlyList<LogField> Fields,
    string? Error)
{
    /// <summary>A line the log writes about itself, such as lines it dropped or a cap it reached.</summary>
    public static LogEntry AboutTheLog(DateTimeOffset time, string message, params LogField[] fields) =>
        new(time, LogLevel.Warning, "log", message, fields, null);
}
