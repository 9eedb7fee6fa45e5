using System;
using System.Collections.Generic;

namespace AlteTor.App.CommandPalette;

/// <summary>
/// The few things the player keeps reaching for, most recent first. <i>In memory:</i> a
/// reopened session forgets it. The ranking boosts what it holds, and an empty search lists it
/// first.
/// </summary>
public sealed class PaletteRecency
{
    /// <summary>
    /// Boost counts down from this value, so raising it also raises every boost the ranking sees.
    /// </summary>
    public const int Capacity = 10;

    private readonly List<string> _keys = [];

    public IReadOnlyList<string> Keys => _keys;

    /// <summary>Move one key to the front, dropping the oldest once the list is past
    /// <see cref="Capacity"/>.</summary>
    public void Use(string key)
    {
        ArgumentNullException.ThrowIfNull(key);

        // Removing first keeps each key at most once, so using a key again moves it rather than
        // duplicating it.
        _keys.Remove(key);
        _keys.Insert(0, key);
        // Use adds at most one key, so dropping a single one from the end is enough to stay at
        // Capacity.
        if (_keys.Count > Capacity) _keys.RemoveAt(_keys.Count - 1);
    }

    /// <summary>How far up the list <paramref name="key"/> sits; 0 when it is not in the
    /// list.</summary>
    public int Boost(string key)
    {
        var at = _keys.IndexOf(key);
        // The front key scores 10, the tenth scores 1, and an absent key scores 0.
        return at < 0 ? 0 : Capacity - at;
    }
}
