using AlteTor.App.Shell;
using AlteTor.Localization;

namespace AlteTor.App.CommandPalette;

/// <summary>One row the palette searches: a stable key, its kind, a localized title,
/// and the target the entry navigates to or runs.</summary>
public sealed record PaletteEntry(string Key, PaletteKind Kind, Msg Title, PaletteTarget Target)
{
    /// <summary>Its themed icon, or null when the entry has none.</summary>
    public PanelIcon? Icon { get; init; }

    /// <summary>A contextual phrase naming what it does, shown beside the title.</summary>
    public Msg? Context { get; init; }

    /// <summary>The value the entry shows on its right side. Left blank when it has none.</summary>
    public string? Detail { get; init; }

    /// <summary>Its shortcut chip, or null when the entry has none.</summary>
    public ShellAction? Shortcut { get; init; }

    /// <summary>Why the entry cannot run right now — the localized reason it renders
    /// disabled. Null while it is enabled.</summary>
    public Msg? Unavailable { get; init; }

    /// <summary>Whether the entry runs now (no <see cref="Unavailable" /> reason is set).</summary>
    public bool Enabled => Unavailable is null;
}
