using AlteTor.App.Shell;
using AlteTor.Game.Theme;

namespace AlteTor.Game.Kit;

/// <summary>
/// One row of a menu, held apart from Godot: what is true of an entry is re-read each time the menu shows.
/// </summary>
public sealed record MenuEntry
{
    /// <summary>A line across the menu between groups of entries.</summary>
    public static MenuEntry Separator { get; } = new() { IsSeparator = true };

    /// <summary>What it reads, resolved when it is shown.</summary>
    public Func<UiText> Label { get; init; } = () => default;

    /// <summary>What is to be done; <c>null</c> where nothing is.</summary>
    public Action? Run { get; init; }

    /// <summary>The key chord shown beside it.</summary>
    public KeyChord? Shortcut { get; init; }

    /// <summary>
    /// Whether what it names is <i>on</i> — an item that is a state, not an action;
    /// <c>null</c> where there is no such thing to be.
    /// </summary>
    public Func<bool>? Checked { get; init; }

    /// <summary>
    /// Why what it offers is out of reach; <c>null</c>, or an empty text, where it is not.
    /// </summary>
    public Func<UiText?>? DisabledReason { get; init; }

    /// <summary>What it is beside the words; <c>null</c> where it is the words.</summary>
    public Icon? Icon { get; init; }

    /// <summary>The entries it opens, if any.</summary>
    public IReadOnlyList<MenuEntry>? Submenu { get; init; }

    /// <summary>Whether this entry is a separator rather than an item.</summary>
    public bool IsSeparator { get; private init; }

    /// <summary>The reason it is disabled, or <c>null</c> where there is none.</summary>
    public UiText? Disabled => DisabledReason?.Invoke() is { IsEmpty: false } reason ? reason : null;
}
