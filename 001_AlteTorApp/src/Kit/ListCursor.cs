namespace AlteTor.App.Kit;

/// <summary>
/// The keyboard cursor of a list whose entries are not all stops (a menu's separators): each answer is the index of a
/// stop, or null when the list has none.
/// </summary>
public static class ListCursor
{
    /// <summary>The next stop <paramref name="step"/> away from <paramref name="from"/>; from nowhere, the first stop in
    /// that direction. Past either end it wraps when asked to, else it stays on the last stop it reached.</summary>
    public static int? Move(IReadOnlyList<bool> stops, int? from, int step, bool wrap)
    {
        ArgumentNullException.ThrowIfNull(stops);
        if (from is null)
        {
            return step >= 0 ? Home(stops) : End(stops);
        }
        var direction = Math.Sign(step);
        var at = from.Value;
        int? reached = stops.Count > at && at >= 0 && stops[at] ? at : null;
        for (var moved = 0; direction != 0 && moved < Math.Abs(step); moved++)
        {
            // One stop per step: entries that are not stops are passed over.
            int? next = null;
            for (int index = at + direction, seen = 0; seen < stops.Count; index += direction, seen++)
            {
                if (index < 0 || index >= stops.Count)
                {
                    if (!wrap)
                    {
                        break;
                    }
                    index = index < 0 ? stops.Count - 1 : 0;
                }
                if (stops[index])
                {
                    next = index;
                    break;
                }
            }
            if (next is null)
            {
                break;
            }
            at = next.Value;
            reached = at;
        }
        return reached ?? Home(stops);
    }

    /// <summary>The first stop.</summary>
    public static int? Home(IReadOnlyList<bool> stops)
    {
        ArgumentNullException.ThrowIfNull(stops);
        for (var index = 0; index < stops.Count; index++)
        {
            if (stops[index])
            {
                return index;
            }
        }
        return null;
    }

    /// <summary>The last stop.</summary>
    public static int? End(IReadOnlyList<bool> stops)
    {
        ArgumentNullException.ThrowIfNull(stops);
        for (var index = stops.Count - 1; index >= 0; index--)
        {
            if (stops[index])
            {
                return index;
            }
        }
        return null;
    }
}
