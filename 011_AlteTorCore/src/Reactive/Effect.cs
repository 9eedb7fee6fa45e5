namespace AlteTor.Core.Reactive;

/// <summary>
/// Runs once immediately, and again, at the next flush, after anything it read has changed.
///
/// An error in it is reported to the reactor; the effect keeps what it read, so it runs
/// again once one of those inputs changes.
/// </summary>
public sealed class Effect : IObserver, IDisposable
{
    private readonly Reactor _reactor;
    private readonly Action _run;
    private bool _scheduled;
    private bool _running;
    private bool _disposed;
    private readonly Dependencies _dependencies = new();

    internal Effect(Reactor reactor, Action run)
    {
        _reactor = reactor;
        _run = run;
        // Runs in the constructor, so creating an effect runs it at once and subscribes it to what
        // it read.
        Run();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        // Disposal from inside the run has no say in the current subscriptions: the
        // end of this same run releases whatever it read.
        if (!_running)
        {
            _dependencies.UnsubscribeAll(this);
        }
    }

    void IObserver.Notify() => Schedule();

    // A scheduled effect whose inputs have settled does not run again: the dependencies
    // say whether what changed is something this one read.
    internal bool RunIfChanged()
    {
        // Cleared first, so a notification during this run can schedule it again.
        _scheduled = false;
        if (_disposed)
        {
            return false;
        }

        bool changed;
        try
        {
            changed = _dependencies.AnyChanged();
        }
        catch (Exception)
        {
            // Checking the inputs can run their computes, and those throw too.
            // Run() will report that through the error handler.
            changed = true;
        }

        if (!changed)
        {
            return false;
        }

        Run();
        return true;
    }

    private void Schedule()
    {
        // Keeps each effect in the pending list at most once per flush round.
        if (_scheduled || _disposed)
        {
            return;
        }

        _scheduled = true;
        _reactor.Schedule(this);
    }

    private void Run()
    {
        // Captured to detect values published by this run itself.
        long before = _reactor.Changes;
        Dependencies? outer = _reactor.BeginTracking(_dependencies);
        _running = true;
        try
        {
            _run();
        }
        catch (Exception error)
        {
            _reactor.ReportError(error);
        }
        finally
        {
            _running = false;
            // Effects always observe what they read.
            _reactor.EndTracking(_dependencies, outer, this, subscribed: true);
        }

        if (_disposed)
        {
            _dependencies.UnsubscribeAll(this);
        }
        else if (_reactor.Changes != before)
        {
            // A run that published anything schedules itself again. RunIfChanged then reruns it
            // only if one of its own inputs moved; an effect that keeps moving them is what
            // MaxRounds stops.
            Schedule();
        }
    }
}
