using AlteTor.Core;
using AlteTor.Workspace;

namespace AlteTor.App.Layouts;

public sealed record LayoutAutosaveOptions(
    TimeProvider Time,
    IMainThread Main,
    Func<LayoutLibrary> Take,
    Action<LayoutLibrary> Write,
    Action<Exception> Failed)
{
    /// <summary>Where the write itself happens - swap in a recording fake in tests.</summary>
    public Action<Action> Background { get; init; } = work => Task.Run(work);
}

/// <summary>
/// How the shell's panel layout outlives the process. Every change queues one
/// save; a burst of them writes once.
/// </summary>
public sealed class LayoutAutosave(LayoutAutosaveOptions options) : IDisposable
{
    public static readonly TimeSpan Delay = TimeSpan.FromSeconds(1);

    private readonly LayoutAutosaveOptions _options = options ?? throw new ArgumentNullException(nameof(options));
    private readonly MainThreadTimer _timer = new(options.Time, options.Main);

    // A flush writes on the calling thread while a background save may still be
    // running. The lock keeps the writes apart; the generation stamp keeps a
    // parked background write from stomping a newer one.
    private readonly Lock _disk = new();
    private long _taken;
    private long _written;
    private bool _pending;
    private bool _stopped;

    public void Changed()
    {
        // Later changes in a burst neither restart nor extend the delay. The write happens one
        // Delay after the first change and still reads the latest layout.
        if (_stopped || _pending) return;
        _pending = true;
        _timer.Start(Delay, Save);
    }

    /// <summary>A write waiting out its delay, taken now instead.</summary>
    public void Flush()
    {
        if (_stopped) return;
        _timer.Cancel();
        _pending = false;
        // A fresh generation makes any background write already queued with an older one skip at
        // the check below.
        Write(_options.Take(), ++_taken, onMain: true);
    }

    public void Dispose()
    {
        // A pending change is not written here; call Flush first to keep it.
        _stopped = true;
        _timer.Dispose();
    }

    private void Save()
    {
        _pending = false;
        var library = _options.Take();
        var generation = ++_taken;
        _options.Background(() => Write(library, generation, onMain: false));
    }

    private void Write(LayoutLibrary library, long generation, bool onMain)
    {
        Exception? failure = null;
        using (_disk.EnterScope())
        {
            if (generation <= _written) return;
            // Recorded before writing, so an older write is still skipped after this one fails.
            _written = generation;
            try { _options.Write(library); }
            catch (IOException error) { failure = error; }
            catch (UnauthorizedAccessException error) { failure = error; }
        }
        if (failure is null) return;

        // Failed always runs on the main thread and outside the lock.
        if (onMain) _options.Failed(failure);
        else _options.Main.Post(() => _options.Failed(failure));
    }
}
