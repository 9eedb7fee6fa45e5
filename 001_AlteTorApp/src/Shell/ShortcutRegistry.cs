namespace AlteTor.App.Shell;

/// <summary>Shell keymap bindings: every slot's binding stands free; a slot holding its default stores nothing. Immutable.</summary>
public sealed class ShortcutBindings : IEquatable<ShortcutBindings>
{
    /// <summary>
    /// No slot is bound, so every slot keeps its default chords.
    /// </summary>
    public static ShortcutBindings None { get; } = new([]);

    private readonly ShortcutBinding[] _entries;

    private ShortcutBindings(ShortcutBinding[] entries) => _entries = entries;

    public IReadOnlyList<ShortcutBinding> Entries => _entries;
    public bool IsEmpty => _entries.Length == 0;

    /// <summary>The slot's chords — null when it stands at its default, empty when it was freed.</summary>
    public IReadOnlyList<KeyChord>? For(ShortcutSlot slot)
        => Array.Find(_entries, entry => entry.Slot == slot)?.Keys;

    public ShortcutBindings With(ShellAction action, ShortcutScope context, IEnumerable<KeyChord> keys)
    {
        ArgumentNullException.ThrowIfNull(keys);
        // Duplicate chords collapse into one. An empty list is kept, and it means the slot was
        // freed.
        var entry = new ShortcutBinding(action, context, [.. keys.Distinct()]);
        // Any earlier entry for the slot is replaced. Sorting by context and then by action makes
        // the order of entries independent of the order of With calls, and Equals and GetHashCode
        // depend on that.
        return new([.. _entries.Where(other => other.Slot != entry.Slot).Append(entry)
            .OrderBy(other => other.Context).ThenBy(other => other.Action)]);
    }

    public ShortcutBindings Without(ShellAction action, ShortcutScope context)
    {
        var slot = new ShortcutSlot(action, context);
        // For a slot that is not bound, the same instance is returned.
        return _entries.Any(entry => entry.Slot == slot)
            ? new([.. _entries.Where(entry => entry.Slot != slot)])
            : this;
    }

    /// <summary>Slot by slot, in registry order — two bindings name the same shortcuts exactly when their slots' chords agree.</summary>
    public bool Equals(ShortcutBindings? other) => other is not null && _entries.SequenceEqual(other._entries);
    public override bool Equals(object? obj) => Equals(obj as ShortcutBindings);
    public static bool operator ==(ShortcutBindings? left, ShortcutBindings? right) => left is null ? right is null : left.Equals(right);
    public static bool operator !=(ShortcutBindings? left, ShortcutBindings? right) => !(left == right);
    /// <summary>
    /// Hashes the entries in the same order that Equals compares them, so equal bindings hash
    /// alike.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        foreach (var entry in _entries)
        {
            hash.Add(entry);
        }
        return hash.ToHashCode();
    }
}

/// <summary>A chord's verdict for a slot, with the shortcut that holds the chord on a conflict.</summary>
public readonly record struct ShortcutCheck(ShortcutVerdict Verdict, Shortcut? Holder = null);

/// <summary>In-window keyboard shortcuts — single source of truth. Immutable.</summary>
public sealed class ShortcutRegistry
{
    public static ShortcutRegistry Default(bool mac) => new(mac, ShortcutBindings.None);

    /// <summary><see cref="ShellAction.Escape"/> is reserved and cannot be rebound.</summary>
    public static bool IsRebindable(ShellAction action) => action != ShellAction.Escape;

    /// <summary>Chords the platform keeps for itself: clipboard and undo, native line-editing, quit, focus movement. A binding here could never fire.</summary>
    public static bool IsReserved(KeyChord chord) =>
        chord.Command && !chord.Alt && !chord.Shift && chord.Key is "A" or "C" or "V" or "X" or "Z" or "Y" or "Q"
        || chord.Command && !chord.Alt && chord.Shift && chord.Key is "Z"
        || chord.Command != chord.Alt && chord.Key is "Left" or "Right" or "Backspace" or "Delete"
        || !chord.Command && !chord.Alt && chord.Key is "Tab"
        || chord.Key is "Escape"                                              // Never a binding.
        || !chord.Command && chord.Alt && !chord.Shift && chord.Key is "F4";  // Alt+F4 closes the window.

    public ShortcutRegistry(bool mac, ShortcutBindings bindings)
    {
        ArgumentNullException.ThrowIfNull(bindings);
        _defaults = ShellShortcuts.Defaults;
        Mac = mac;
        // Unknown slots and refused chords are dropped before any clash check.
        var entries = bindings.Entries.Where(Valid).ToList();
        var dropped = bindings.Entries.Where(entry => !Valid(entry)).ToList();
        List<Shortcut> effective;

        // Each pass drops every binding that takes part in a clash. Dropping a binding brings back
        // its slot's defaults, which can clash again, so the keymap is rebuilt until a pass drops
        // nothing. Every pass that loops removes at least one entry, so the loop ends.
        while (true)
        {
            effective = Build(entries);
            var clashing = ShellShortcuts.Clashes(effective)
                .SelectMany(pair => new[] { pair.First, pair.Second })
                .Select(shortcut => new ShortcutSlot(shortcut.Action, shortcut.Context))
                .ToHashSet();
            // Only user bindings are spent here. A clash between two defaults stays in the keymap.
            var spent = entries.Where(entry => clashing.Contains(entry.Slot)).ToList();
            if (spent.Count == 0)
            {
                Shortcuts = effective;
                break;
            }

            entries.RemoveAll(spent.Contains);
            dropped.AddRange(spent);
        }

        // Rebuilt through With so the kept entries come out in canonical order.
        Bindings = entries.Aggregate(ShortcutBindings.None,
            (all, entry) => all.With(entry.Action, entry.Context, entry.Keys));
        Dropped = dropped;
    }

    private readonly IReadOnlyList<Shortcut> _defaults;
    /// <summary>
    /// These keys type no text, so they may stand bare in the window scope. TypesAlone exempts F
    /// followed only by digits (F1, F12) separately. A bare "F" still types.
    /// </summary>
    private static readonly HashSet<string> Silent = ["Escape", "Tab", "Backspace", "Enter", "KpEnter",
        "Insert", "Delete", "Pause", "Print", "Home", "End", "Left", "Up", "Right", "Down", "PageUp", "PageDown",
        "Menu", "Help"];

    public bool Mac { get; }
    public ShortcutBindings Bindings { get; }

    /// <summary>Bindings the registry refused — an unknown slot, a refused chord, or a clash with another shortcut — kept so the settings screen can say what became of them.</summary>
    public IReadOnlyList<ShortcutBinding> Dropped { get; }
    public IReadOnlyList<Shortcut> Shortcuts { get; }

    /// <summary>
    /// The first match in keymap order wins, and that order follows the defaults. A Window shortcut
    /// answers in every scope.
    /// </summary>
    public ShellAction? Match(ShortcutScope context, KeyChord chord)
    {
        foreach (var shortcut in Shortcuts)
        {
            if (shortcut.Chord == chord && (shortcut.Context == context || shortcut.Context == ShortcutScope.Window))
            {
                return shortcut.Action;
            }
        }
        return null;
    }

    /// <summary>Every chord still bound to the action — empty when the shortcut was removed, several for a doubled binding.</summary>
    public IReadOnlyList<KeyChord> Keys(ShellAction action, ShortcutScope context = ShortcutScope.Window)
        => [.. Shortcuts.Where(shortcut => shortcut.Action == action && shortcut.Context == context).Select(shortcut => shortcut.Chord)];

    /// <summary>Visible accelerator label; empty when the action has no such shortcut. An action without a default anywhere shows its one shortcut in any context.</summary>
    public string Label(ShellAction action, ShortcutScope context = ShortcutScope.Window)
    {
        // When a default exists in this scope, only this scope counts, so a freed slot reads as
        // empty.
        var anywhere = DefaultKeys(action, context).Count == 0;
        return Shortcuts.FirstOrDefault(s => s.Action == action && (anywhere || s.Context == context))?.Chord.Label(Mac) ?? "";
    }

    /// <summary>Every accelerator label an action answers to, one per distinct label text.</summary>
    public IReadOnlyList<string> Labels(ShellAction action, ShortcutScope context = ShortcutScope.Window)
        => [.. Keys(action, context).Select(chord => chord.Label(Mac)).Distinct(StringComparer.Ordinal)];

    /// <summary>
    /// A freed slot holds an empty list, not null, so it does not count as default.
    /// </summary>
    public bool IsDefault(ShellAction action, ShortcutScope context) => Bindings.For(new ShortcutSlot(action, context)) is null;

    /// <summary>Whether the chord may stand in the slot — <see cref="ShortcutVerdict.Free"/> or <see cref="ShortcutVerdict.Conflict"/> decide; a conflict names the shortcut that would give the chord up.</summary>
    public ShortcutCheck Check(ShellAction action, ShortcutScope context, KeyChord chord)
    {
        // The order matters. A fixed action is answered before its chord is looked at, and a
        // refused chord is answered before any conflict.
        if (!IsRebindable(action))
        {
            return new(ShortcutVerdict.Fixed);
        }
        if (Refusal(context, chord) is { } refusal)
        {
            return new(refusal);
        }
        var keys = Keys(action, context);
        // Same applies only when the slot holds exactly this one chord. A slot with this chord
        // among others goes on to the holder check.
        if (keys.Count == 1 && keys[0] == chord)
        {
            return new(ShortcutVerdict.Same);
        }
        // The same action in another scope never counts as a holder.
        return Holder(action, chord) is { } holder ? new(ShortcutVerdict.Conflict, holder) : new(ShortcutVerdict.Free);
    }

    /// <summary>The bindings with the slot rebound to the chord — the shortcut that lost it is left without it. Throws for a fixed action or a refused chord; the registry itself is immutable.</summary>
    public ShortcutBindings Bind(ShellAction action, ShortcutScope context, KeyChord chord)
    {
        var verdict = Check(action, context, chord).Verdict;
        // Same, Free and Conflict all proceed. On a conflict, Take strips the chord from the
        // holder.
        if (verdict is ShortcutVerdict.Fixed or ShortcutVerdict.Reserved or ShortcutVerdict.NeedsModifier)
        {
            throw new ArgumentException($"{chord.ToText()} cannot be bound to {action}: {verdict}.", nameof(chord));
        }
        return Take(action, context, [chord]);
    }

    /// <summary>The registry with the slot back at its default chords; shortcuts that wore them are left without one.</summary>
    public ShortcutBindings Restore(ShellAction action, ShortcutScope context) => Take(action, context, DefaultKeys(action, context));

    /// <summary>The shortcuts that wore the slot's default chords and would be left without one by a restore.</summary>
    public IReadOnlyList<Shortcut> RestoreConflicts(ShellAction action, ShortcutScope context)
        => Holders(action, DefaultKeys(action, context));

    /// <summary>The slot's default chords — empty for a slot without a default.</summary>
    public IReadOnlyList<KeyChord> DefaultKeys(ShellAction action, ShortcutScope context)
        => [.. _defaults.Where(shortcut => shortcut.Action == action && shortcut.Context == context)
            .Select(shortcut => shortcut.Chord)];

    /// <summary>The bindings with the slot holding the chords, taking them away from every other slot that held one.</summary>
    private ShortcutBindings Take(ShellAction action, ShortcutScope context, IReadOnlyList<KeyChord> keys)
    {
        // Starts from the stored bindings. A holder still at its defaults therefore gets an
        // explicit entry without the taken chords.
        var all = Bindings;
        // Distinct, because one holder slot may wear several of the chords and must be rewritten
        // only once.
        foreach (var holder in Holders(action, keys).Select(holder => new ShortcutSlot(holder.Action, holder.Context)).Distinct())
        {
            // A holder left with no chords becomes a freed slot, stored as an empty entry.
            all = all.With(holder.Action, holder.Context, Keys(holder.Action, holder.Context).Where(key => !keys.Contains(key)));
        }
        // Chords equal to the defaults, in default order, clear the entry, so a slot at its
        // default stores nothing.
        return keys.SequenceEqual(DefaultKeys(action, context)) ? all.Without(action, context) : all.With(action, context, keys);
    }

    /// <summary>The first shortcut other than the action's own on the chord.</summary>
    private Shortcut? Holder(ShellAction action, KeyChord chord)
        => Shortcuts.FirstOrDefault(shortcut => shortcut.Chord == chord && shortcut.Action != action);

    /// <summary>Every other shortcut holding one of the chords.</summary>
    private List<Shortcut> Holders(ShellAction action, IReadOnlyList<KeyChord> keys)
        => Shortcuts.Where(shortcut => shortcut.Action != action && keys.Contains(shortcut.Chord)).ToList();

    /// <summary>The effective keymap: a slot without a binding keeps its defaults, a bound slot gets its own chords, added once in place of its first default.</summary>
    private List<Shortcut> Build(IReadOnlyList<ShortcutBinding> entries)
    {
        List<Shortcut> effective = [];
        HashSet<ShortcutSlot> claimed = [];
        // Walks the defaults, so the keymap keeps their order, and a slot with no default never
        // appears.
        foreach (var shortcut in _defaults)
        {
            var slot = new ShortcutSlot(shortcut.Action, shortcut.Context);
            var entry = entries.FirstOrDefault(binding => binding.Slot == slot);
            if (entry is null)
            {
                effective.Add(shortcut);
            }
            else if (claimed.Add(slot))
            {
                // claimed makes a bound slot with several defaults emit its chords once, at the
                // position of its first default. An empty binding emits nothing.
                effective.AddRange(entry.Keys.Select(chord => new Shortcut(entry.Action, entry.Context, chord)));
            }
        }
        return effective;
    }

    /// <summary>A binding the registry will honour: a known slot whose chords are none of them refused in its context.</summary>
    private static bool Valid(ShortcutBinding entry) => ShellShortcuts.Slots.Contains(entry.Slot)
        && entry.Keys.All(chord => Refusal(entry.Context, chord) is null);

    /// <summary>Why the registry refuses the chord in that context, or null when it may stand.</summary>
    private static ShortcutVerdict? Refusal(ShortcutScope context, KeyChord chord) => IsReserved(chord) ? ShortcutVerdict.Reserved
        : context == ShortcutScope.Window && TypesAlone(chord) ? ShortcutVerdict.NeedsModifier : null;

    /// <summary>Typing, not a shortcut: a bare letter, digit or symbol, with or without Shift — in a field it leaks into the text.</summary>
    private static bool TypesAlone(KeyChord chord) => !chord.Command && !chord.Alt && !Silent.Contains(chord.Key)
        && !(chord.Key.Length > 1 && chord.Key[0] == 'F' && chord.Key.AsSpan(1).IndexOfAnyExceptInRange('0', '9') < 0);
}
