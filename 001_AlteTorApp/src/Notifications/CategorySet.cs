namespace AlteTor.App.Notifications;

/// <summary>
/// A set of notification categories, compared by value, so settings holding two equal sets are
/// equal. Each category is one bit of the mask.
/// </summary>
public readonly record struct CategorySet
{
    private readonly int _mask;

    private CategorySet(int mask) => _mask = mask;

    /// <summary>The set of exactly these categories.</summary>
    public static CategorySet Of(params NotificationCategory[] categories)
    {
        ArgumentNullException.ThrowIfNull(categories);
        var set = default(CategorySet);
        foreach (var category in categories)
        {
            set = set.With(category, true);
        }
        return set;
    }

    /// <summary>This set with <paramref name="category"/> in it, or out of it.</summary>
    public CategorySet With(NotificationCategory category, bool included)
        => new(included ? _mask | Bit(category) : _mask & ~Bit(category));

    public bool Contains(NotificationCategory category) => (_mask & Bit(category)) != 0;

    private static int Bit(NotificationCategory category) => 1 << (int)category;
}
