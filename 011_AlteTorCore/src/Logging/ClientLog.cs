using System.Collections.Concurrent;

namespace AlteTor.Core.Logging;

/// <summary>What the game logs. Writes go through a queue to one background thread, so a slow disk
/// never pauses a frame; <see cref="Flush"/> writes them at once.</summary>
public sealed class ClientLog : IDisposable
{
    /// <summary>
    /// Caps the lines waiting to be sent. Error and above are queued past it.
    /// </summary>
    public const int QueueCapacity = 10000;

    private readonly TimeProvider _time;
    private readonly ILogSink[] _sinks;
    private readonly LogLevel _minimum;
    private Thread? _writer;

    /// <summary>Lines in the queue, counted apart from the queue so the cap is cheap to check.</summary>
    private int _queued;

    /// <summary>Lines that could not be queued, to be reported after those written.</summary>
    private long _dropped;

    /// <summary>
    /// Read by callers and by the writer thread without the lock.
    /// </summary>
    private volatile bool _disposed;
    /// <summary>
    /// Only read and written while _writing is held.
    /// </summary>
    private bool _closed;
    private readonly ConcurrentQueue<Queued> _queue = new();
    private readonly Lock _writing = new();
    private readonly ManualResetEventSlim _wake = new(false);

    public ClientLog(TimeProvider time, IReadOnlyList<ILogSink> sinks, LogLevel minimum = LogLevel.Info)
    {
        ArgumentNullException.ThrowIfNull(time);
        ArgumentNullException.ThrowIfNull(sinks);
        _time = time;
        // Copied, so later changes to the caller's list do not reach the log.
        _sinks = System.Linq.Enumerable.ToArray(sinks);
        _minimum = minimum;
    }

    public bool IsEnabled(LogLevel level) => level >= _minimum;

    /// <summary>Starts the thread that sends the queued lines; without it <see cref="Flush"/> still does.</summary>
    public void StartWriter()
    {
        // A second call, or one after Dispose, does nothing.
        if (_writer != null || _disposed)
        {
            return;
        }

        _writer = new Thread(RunWriter) { IsBackground = true, Name = "log writer" };
        _writer.Start();
    }

    public void Debug(string category, string message, params ReadOnlySpan<LogField> fields)
        => Write(LogLevel.Debug, category, message, error: null, fields);

    public void Info(string category, string message, params ReadOnlySpan<LogField> fields)
        => Write(LogLevel.Info, category, message, error: null, fields);

    public void Warning(string category, string message, params ReadOnlySpan<LogField> fields)
        => Write(LogLevel.Warning, category, message, error: null, fields);

    public void Warning(string category, string message, Exception error, params ReadOnlySpan<LogField> fields)
        => Write(LogLevel.Warning, category, message, error, fields);

    public void Error(string category, string message, params ReadOnlySpan<LogField> fields)
        => Write(LogLevel.Error, category, message, error: null, fields);

    public void Error(string category, string message, Exception error, params ReadOnlySpan<LogField> fields)
        => Write(LogLevel.Error, category, message, error, fields);

    private void Write(LogLevel level, string category, string message, Exception? error, ReadOnlySpan<LogField> fields)
    {
        ArgumentNullException.ThrowIfNull(category);
        ArgumentNullException.ThrowIfNull(message);

        if (!IsEnabled(level) || _disposed)
        {
            return;
        }

        bool forced = level >= LogLevel.Error;
        // Counts first and takes the count back on refusal, so the check and the claim are one
        // atomic step. The count may pass the cap for a moment. A forced line keeps its count,
        // which Flush gives back when it dequeues it.
        if (Interlocked.Increment(ref _queued) > QueueCapacity && !forced)
        {
            Interlocked.Decrement(ref _queued);
            Interlocked.Increment(ref _dropped);
            return;
        }

        // The time is taken on the caller's thread.
        _queue.Enqueue(new Queued(_time.GetUtcNow(), level, category, message, fields.ToArray(), error));
        if (forced)
        {
            // An Error is sent and the sinks flushed on the caller's thread before the call
            // returns, after any Flush under way.
            Flush();
        }
        else
        {
            // The line is enqueued before the wake, so the writer always finds it.
            _wake.Set();
        }
    }

    /// <summary>Sends what is queued, one caller at a time.</summary>
    public void Flush()
    {
        using Lock.Scope wrote = _writing.EnterScope();
        while (_queue.TryDequeue(out Queued line))
        {
            // Every dequeue gives back one count, forced or not.
            Interlocked.Decrement(ref _queued);
            // After Dispose, lines are still dequeued so the count falls, but they are thrown
            // away.
            if (!_closed)
            {
                Send(Scrub(line));
            }
        }

        if (_closed)
        {
            return; // Dispose has closed the sinks; nothing that arrives later has anywhere to go.
        }

        // Exchange reads and clears in one step, so each drop is reported once, after the lines
        // that made it through.
        long dropped = Interlocked.Exchange(ref _dropped, 0);
        if (dropped > 0)
        {
            Send(LogEntry.AboutTheLog(_time.GetUtcNow(), "Lines were dropped: the log writer fell behind.", new LogField("dropped", dropped)));
        }

        foreach (ILogSink sink in _sinks)
        {
            try
            {
                sink.Flush();
            }
            catch (Exception)
            {
                // The log never kills its host.
            }
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Marked first, so nothing new is queued and the writer thread leaves its loop once woken.
        _disposed = true;
        _wake.Set();
        // Waits at most five seconds. Either way, the Flush below serializes with the writer
        // through the lock.
        _writer?.Join(TimeSpan.FromSeconds(5));

        // Queued lines are sent before the sinks close.
        Flush();
        using Lock.Scope closed = _writing.EnterScope();
        // Set under the lock, so no Flush can send to a disposed sink.
        _closed = true;
        foreach (ILogSink sink in _sinks)
        {
            (sink as IDisposable)?.Dispose();
        }
    }

    private void RunWriter()
    {
        while (!_disposed)
        {
            _wake.Wait();
            // A Set lost to this Reset belongs to a line that is already queued, and the Flush
            // below sends it.
            _wake.Reset();
            try
            {
                Flush();
            }
            catch (Exception)
            {
                // The log never kills its host.
            }
        }
    }

    private void Send(LogEntry entry)
    {
        foreach (ILogSink sink in _sinks)
        {
            try
            {
                sink.Write(entry);
            }
            catch (Exception)
            {
                // A sink that fails does not take the others with it: the log never kills its host.
            }
        }
    }

    private static LogEntry Scrub(Queued line)
    {
        LogField[] fields = new LogField[line.Fields.Length];
        for (int i = 0; i < fields.Length; i++)
        {
            // Scrubbing runs when lines are sent, not on the caller's thread.
            fields[i] = line.Fields[i] with { Value = LogScrubber.Value(line.Fields[i]) };
        }

        return new LogEntry(line.Time, line.Level, line.Category, LogScrubber.Text(line.Message),
            fields, line.Error is null ? null : LogScrubber.Text(line.Error.ToString()));
    }

    private readonly record struct Queued(DateTimeOffset Time, LogLevel Level, string Category, string Message,
        LogField[] Fields, Exception? Error);
}
