using AlteTor.Domain;

namespace AlteTor.App.Selection;

/// <summary>
/// The committed objects of one overlay. A plain click selects one object.
/// The same click with the primary modifier toggles it, and shift adds the
/// run from the last committed object through it in the order the caller
/// supplies. This type only computes the result.
/// </summary>
public sealed class EntitySelection : IEquatable<EntitySelection>
{
    public static EntitySelection Empty { get; } = new([]);

    // Oldest to newest; the last element is the committed object.
    private readonly EntityRef[] _objects;

    private EntitySelection(EntityRef[] objects) => _objects = objects;

    public IReadOnlyList<EntityRef> Objects => _objects;
    public EntityRef? Primary => _objects.Length == 0 ? null : _objects[^1];
    public bool IsEmpty => _objects.Length == 0;

    public static EntitySelection Of(EntityRef entity) => new([entity]);

    public static EntitySelection Of(IEnumerable<EntityRef> entities)
    {
        ArgumentNullException.ThrowIfNull(entities);
        // Distinct keeps each object's first position, so [a, b, a] gives [a, b] with b as
        // primary.
        var all = entities.Distinct().ToArray();
        return all.Length == 0 ? Empty : new EntitySelection(all);
    }

    /// <summary>
    /// The anchor through the target in the order the caller supplies, in
    /// either direction. The anchor always stays selected. A missing object
    /// falls back to the target alone.
    /// </summary>
    public static EntitySelection Range(
        IReadOnlyList<EntityRef> order,
        EntityRef anchor,
        EntityRef to
    ) {
        ArgumentNullException.ThrowIfNull(order);
        var from = IndexIn(order, anchor);
        var end = IndexIn(order, to);
        // If either end is missing from the order, the result is the target alone and the anchor
        // is dropped.
        if (from < 0 || end < 0)
            return Of(to);

        // The run goes from the anchor toward the target, so the target ends up last and becomes
        // Primary. In [a, b, c, d], anchor c to a gives [c, b, a].
        var step = end >= from ? 1 : -1;
        var run = new List<EntityRef>();
        // The loop stops one step past the end in whichever direction it runs.
        for (var i = from; i != end + step; i += step)
            run.Add(order[i]);
        return Of(run);
    }

    public bool Contains(EntityRef entity) => Array.IndexOf(_objects, entity) >= 0;

    /// <summary>Adds the object when missing, removes it when selected.</summary>
    public EntitySelection Toggled(EntityRef entity) =>
        Contains(entity)
            ? Of(_objects.Where(other => other != entity))
            : new EntitySelection([.. _objects, entity]);

    /// <summary>The most recently selected object of any of the given kinds.</summary>
    public EntityRef? LastOf(IReadOnlyCollection<EntityKind> kinds)
    {
        ArgumentNullException.ThrowIfNull(kinds);
        // The scan runs newest to oldest, so the latest match wins.
        for (var i = _objects.Length - 1; i >= 0; i--)
            if (kinds.Contains(_objects[i].Kind))
                return _objects[i];
        return null;
    }

    /// <summary>
    /// Equality depends on order, so [a, b] and [b, a] differ.
    /// </summary>
    public bool Equals(EntitySelection? other) =>
        other is not null && _objects.AsSpan().SequenceEqual(other._objects);

    public override bool Equals(object? obj) => Equals(obj as EntitySelection);

    public override int GetHashCode()
    {
        // Objects are hashed in order, to match the order-sensitive Equals.
        var hash = new HashCode();
        foreach (var entity in _objects)
            hash.Add(entity);
        return hash.ToHashCode();
    }

    public override string ToString() => string.Join(", ", _objects);

    private static int IndexIn(IReadOnlyList<EntityRef> order, EntityRef entity)
    {
        for (var i = 0; i < order.Count; i++)
            if (order[i] == entity)
                return i;
        return -1;
    }
}
