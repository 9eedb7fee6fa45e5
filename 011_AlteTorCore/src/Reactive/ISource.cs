namespace AlteTor.Core.Reactive;

/// <summary>
/// Something a reader depends on: a state or a computed. Its version moves whenever its value does.
/// </summary>
internal interface ISource
{
    int Version { get; }

    /// <summary>Brings the value up to date, so <see cref="Version"/> reflects the inputs.</summary>
    void Refresh();

    void Subscribe(IObserver observer);

    void Unsubscribe(IObserver observer);
}
