/*
 * Holds one writable value for the reactive graph: a read records it in the reactor's current
 * tracking list, and a write that changes the value bumps its version, counts a reactor change and
 * notifies every subscriber.
 */
namespace AlteTor.Core.Reactive;

/// <summary>
/// A mutable source: a value that user intent or a connection rewrites, and that views
/// read inside computeds.
/// </summary>
public sealed class State<T> : IReadOnlyState<T>, ISource
{
    private readonly Reactor _reactor;
    private readonly IEqualityComparer<T> _comparer;
    private T _value;
    private int _version;
    private readonly Subscribers _subscribers = new();

    internal State(Reactor reactor, T initial, IEqualityComparer<T> comparer)
    {
        _reactor = reactor;
        _comparer = comparer;
        _value = initial;
    }

    public T Value
    {
        get
        {
            _reactor.Track(this);
            return _value;
        }

        set
        {
            _reactor.CheckWrite();
            // An equal write stops here, so the version, the change count and the observers see
            // nothing.
            if (_comparer.Equals(_value, value))
            {
                return;
            }

            _value = value;
            _version++;
            _reactor.Changed();
            _subscribers.Notify();
        }
    }

    int ISource.Version => _version;

    /// <summary>
    /// Nothing to recompute: the stored value is always current.
    /// </summary>
    void ISource.Refresh()
    {
    }

    void ISource.Subscribe(IObserver observer) => _subscribers.Add(observer);

    void ISource.Unsubscribe(IObserver observer) => _subscribers.Remove(observer);
}
