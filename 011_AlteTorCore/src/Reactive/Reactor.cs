namespace AlteTor.Core.Reactive;

/// <summary>
/// The client's state graph. Every state, computed and effect is built on it.
///
/// Reading a value from inside a computed or an effect records the dependency, so
/// only what depends on a change is recomputed or run again.
///
/// Liveness is by dependency, as in Svelte and SolidJS, rather than by explicit
/// subscription: a compute function reads the values it needs and the graph works the
/// rest out as they change. A dependency you stop needing is released rather than kept.
/// Faults in effects are caught per effect and reported, so one throwing effect does
/// not stop the others.
///
/// A change made during <c>Flush</c> schedules its effects for a later round of the same
/// flush, up to <see cref="MaxRounds"/> rounds.
/// </summary>
public sealed class Reactor
{
    /// <summary>
    /// How many rounds one flush may run before it stops and leaves the rest
    /// for the next flush. What this bounds is an effect that keeps changing
    /// what it reads, which would otherwise hold the frame where it started.
    /// </summary>
    public const int MaxRounds = 100;

    private readonly Action<Exception> _onError;
    private readonly ThreadAffinity? _writeThread;
    private bool _looping;
    private Dependencies? _tracking;
    private List<Effect> _pending = [];
    private List<Effect> _running = [];

    /// <param name="writeThread">
    /// When supplied, publishing a value asserts that the calling thread is the graph's
    /// owner.
    /// </param>
    public Reactor(Action<Exception> onError, ThreadAffinity? writeThread = null)
    {
        ArgumentNullException.ThrowIfNull(onError);
        _onError = onError;
        _writeThread = writeThread;
    }

    /// <summary>Effects waiting for the next flush.</summary>
    public int Pending => _pending.Count;

    /// <summary>
    /// How many values have been published so far. A reader that recorded this count
    /// knows nothing changed while it is unchanged.
    /// </summary>
    internal long Changes { get; private set; }

    public State<T> State<T>(T initial, IEqualityComparer<T>? comparer = null) =>
        new(this, initial, comparer ?? EqualityComparer<T>.Default);

    public Computed<T> Computed<T>(Func<T> compute, IEqualityComparer<T>? comparer = null)
    {
        ArgumentNullException.ThrowIfNull(compute);
        return new Computed<T>(this, compute, comparer ?? EqualityComparer<T>.Default);
    }

    public Effect Effect(Action run)
    {
        ArgumentNullException.ThrowIfNull(run);
        return new Effect(this, run);
    }

    /// <summary>
    /// Runs effects until nothing has changed, and returns how many runs that took.
    ///
    /// Bounded by MaxRounds; a flush that reaches the bound reports it once until a
    /// flush settles again.
    /// </summary>
    public int Flush()
    {
        int runs = 0;
        // Each round swaps the lists, so effects scheduled during a round land in the fresh
        // pending list for the next round and never in the list being iterated.
        for (int round = 0; _pending.Count > 0; round++)
        {
            // Checked before a round starts, so at most MaxRounds rounds run. Whatever is still
            // pending stays for the next Flush.
            if (round == MaxRounds)
            {
                // _looping makes the report fire once per run of unsettled flushes; only a flush
                // that empties the pending list resets it.
                if (!_looping)
                {
                    _looping = true;
                    _onError(new InvalidOperationException(global::System.FormattableString.Invariant(
                        $"Effects were still changing state after {MaxRounds} rounds of one flush: an effect keeps changing what it reads. The rest waits for the next frame.")));
                }

                return runs;
            }

            (_pending, _running) = (_running, _pending);
            for (int i = 0; i < _running.Count; i++)
            {
                if (_running[i].RunIfChanged())
                {
                    runs++;
                }
            }

            // Cleared so that the next swap hands back an empty pending list.
            _running.Clear();
        }

        // Also reached by a flush with nothing pending, which returns zero and clears the report
        // flag.
        _looping = false;
        return runs;
    }

    // Dependency tracking is one ambient Dependencies list for the graph, stashed and
    // restored around each computed and effect run.
    internal Dependencies? BeginTracking(Dependencies dependencies)
    {
        // Tracking nests: a computed read inside an effect records into its own list, and the
        // caller hands the returned outer list back to EndTracking.
        Dependencies? outer = _tracking;
        dependencies.Begin();
        _tracking = dependencies;
        return outer;
    }

    internal void EndTracking(Dependencies dependencies, Dependencies? outer, IObserver observer, bool subscribed)
    {
        _tracking = outer;
        dependencies.End(observer, subscribed);
    }

    /// <summary>
    /// A read outside any computed or effect records nothing.
    /// </summary>
    internal void Track(ISource source) => _tracking?.Add(source);

    internal void CheckWrite() => _writeThread?.Check();

    /// <summary>
    /// Counts every published value across the graph; an unobserved computed compares against it to
    /// tell whether anything moved.
    /// </summary>
    internal void Changed() => Changes++;

    internal void Schedule(Effect effect) => _pending.Add(effect);

    internal void ReportError(Exception error) => _onError(error);
}
