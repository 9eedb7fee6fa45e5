namespace AlteTor.Core.Reactive;

/// <summary>
/// A memoized derivation over other state. It reads its inputs inside the compute
/// function, so the graph knows what it depends on without anyone having to wire that
/// by hand.
///
/// Recomputation is pull-based. Refreshing always follows the same two questions: has
/// anything changed since it last checked, and is anything this node depends on
/// different from what it last saw.
/// </summary>
public sealed class Computed<T> : IReadOnlyState<T>, ISource, IObserver
{
    private readonly Reactor _reactor;
    private readonly Func<T> _compute;
    private readonly IEqualityComparer<T> _comparer;
    private bool _hasValue;
    private bool _stale;
    private bool _computing;
    private int _version;
    private readonly Dependencies _dependencies = new();
    private readonly Subscribers _subscribers = new();
    private T _value = default!;
    private long _checkedAt = -1;

    internal Computed(Reactor reactor, Func<T> compute, IEqualityComparer<T> comparer)
    {
        _reactor = reactor;
        _compute = compute;
        _comparer = comparer;
    }

    public T Value
    {
        get
        {
            // Tracking happens in the finally so that a read whose refresh throws is
            // still recorded as a dependency of the reader.
            try
            {
                Refresh();
            }
            finally
            {
                // Set only when this node read itself, in which case Refresh has thrown; skipping
                // Track keeps the node from listing itself as its own dependency.
                if (!_computing)
                {
                    _reactor.Track(this);
                }
            }

            return _value;
        }
    }

    // While anything watches this node, the pushed staleness is trusted instead of
    // comparing dependency versions on every read. Without observers nothing pushes
    // staleness, so the node compares the reactor's change count instead.
    private bool IsCurrent => _hasValue && (_subscribers.Count > 0 ? !_stale : _checkedAt == _reactor.Changes);

    int ISource.Version => _version;

    void ISource.Refresh() => Refresh();

    void ISource.Subscribe(IObserver observer)
    {
        _subscribers.Add(observer);
        if (_subscribers.Count == 1)
        {
            // No staleness was pushed while unobserved, so the change count decides it. The node
            // then subscribes upstream, so observation spreads only while something watches.
            _stale = _checkedAt != _reactor.Changes;
            _dependencies.SubscribeAll(this);
        }
    }

    void ISource.Unsubscribe(IObserver observer)
    {
        _subscribers.Remove(observer);
        if (_subscribers.Count == 0)
        {
            // With the last observer gone, upstream subscriptions are released and freshness falls
            // back to the change count.
            _dependencies.UnsubscribeAll(this);
        }
    }

    void IObserver.Notify()
    {
        // Already stale means downstream has already been told, which stops repeated notification
        // through shared paths.
        if (_stale)
        {
            return;
        }

        _stale = true;
        _subscribers.Notify();
    }

    private void Refresh()
    {
        if (_computing)
        {
            throw new InvalidOperationException("A computed value reads itself.");
        }

        if (IsCurrent)
        {
            return;
        }

        // Nothing this node reads changed, so its value stands. This is what stops an
        // unrelated change recomputing the node, not an equality test on its output:
        // the old value is only returned because no input moved.
        if (_hasValue && !_dependencies.AnyChanged())
        {
            _stale = false;
            _checkedAt = _reactor.Changes;
            return;
        }

        Recompute();
    }

    // A throwing compute drops the value and bumps the version, so the next read
    // computes again. Staleness is cleared and the check count is recorded in every
    // case.
    private void Recompute()
    {
        Dependencies? outer = _reactor.BeginTracking(_dependencies);
        _computing = true;
        T value;
        try
        {
            value = _compute();
        }
        catch
        {
            _hasValue = false;
            _version++;
            throw;
        }
        finally
        {
            _computing = false;
            // An unobserved computed records its dependencies without subscribing to them.
            _reactor.EndTracking(_dependencies, outer, this, _subscribers.Count > 0);
            _stale = false;
            _checkedAt = _reactor.Changes;
        }

        // An equal result keeps the old value and version, so readers comparing versions see no
        // change and propagation stops here.
        if (!_hasValue || !_comparer.Equals(_value, value))
        {
            _value = value;
            _version++;
        }

        _hasValue = true;
    }
}
