/*
 * Keeps one source's observers in a list; Remove drops the first matching entry, and Notify calls
 * each in list order.
 */
namespace AlteTor.Core.Reactive;

internal sealed class Subscribers
{
    private readonly List<IObserver> _observers = [];

    public int Count => _observers.Count;

    public void Add(IObserver observer) => _observers.Add(observer);

    public void Remove(IObserver observer) => _observers.Remove(observer);

    public void Notify()
    {
        for (int i = 0; i < _observers.Count; i++)
        {
            _observers[i].Notify();
        }
    }
}
