namespace AlteTor.Core.Logging;

/// <summary>
/// Where the log's lines go. Called from the log's writer thread, one call at a time; a sink that
/// also holds something to close implements <see cref="IDisposable"/>, and the log disposes it.
/// </summary>
public interface ILogSink
{
    void Write(LogEntry entry);

    /// <summary>Makes what was written so far durable, or visible, at once.</summary>
    void Flush();
}
