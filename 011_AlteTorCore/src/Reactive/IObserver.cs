namespace AlteTor.Core.Reactive;

/// <summary>Told that something it read may have changed: a computed or an effect.</summary>
internal interface IObserver
{
    void Notify();
}
