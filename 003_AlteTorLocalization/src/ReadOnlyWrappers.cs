using System.Collections.ObjectModel;

namespace AlteTor.Localization;

/// <summary>The one named piece of a message that takes a single value, as a read-only list.</summary>
internal sealed class SingleArgs<T>(T item) : ReadOnlyCollection<T>([item]);

/// <summary>The values of a message, in parameter order, as a read-only list over their array.</summary>
internal sealed class ReadOnlyArrayWrapper<T>(params T[] items) : ReadOnlyCollection<T>(items);

/// <summary>A list handed out read-only; the wrapper keeps the list, not a copy.</summary>
internal sealed class ReadOnlyListWrapper<T>(List<T> items) : ReadOnlyCollection<T>(items);
