namespace AlteTor.Core.Logging;

/// <summary>
/// The newest lines of this session, in memory, for the reports the player sends: a ring of the
/// newest <c>linesKept</c> lines of every level, and apart from it the newest <c>linesSent</c>
/// error lines, which the flood of ordinary lines cannot push out.
/// </summary>
public sealed class RecentLogLines : ILogSink
{
    private readonly int _linesKept;
    private readonly int _linesSent;
    private readonly Queue<string> _lines = new();
    private readonly Queue<string> _errors = new();

    /// <summary>Written on the log's writer thread and read on the main thread, so every access takes it.</summary>
    private readonly Lock _gate = new();

    public RecentLogLines(int linesKept, int linesSent)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(linesKept);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(linesSent);
        _linesKept = linesKept;
        _linesSent = linesSent;
    }

    public void Write(LogEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        string line = LogLines.Text(entry);
        using Lock.Scope held = _gate.EnterScope();
        Keep(_lines, line, _linesKept);
        if (entry.Level >= LogLevel.Error)
        {
            Keep(_errors, line, _linesSent);
        }
    }

    /// <summary>Nothing to flush: the lines are held in memory.</summary>
    public void Flush()
    {
    }

    /// <summary>A copy of the kept lines, oldest first.</summary>
    public IReadOnlyList<string> Lines()
    {
        using Lock.Scope held = _gate.EnterScope();
        return [.. _lines];
    }

    /// <summary>A copy of the newest error lines, oldest first.</summary>
    public IReadOnlyList<string> Errors()
    {
        using Lock.Scope held = _gate.EnterScope();
        return [.. _errors];
    }

    private static void Keep(Queue<string> lines, string line, int limit)
    {
        lines.Enqueue(line);
        if (lines.Count > limit)
        {
            lines.Dequeue();
        }
    }
}
