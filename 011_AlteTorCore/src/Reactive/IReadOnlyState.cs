namespace AlteTor.Core.Reactive;

/// <summary>
/// A value of the graph that a reader may read but not write. Reading it inside a computed or an
/// effect records the dependency.
/// </summary>
public interface IReadOnlyState<T>
{
    T Value { get; }
}
