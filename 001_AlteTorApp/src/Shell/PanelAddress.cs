using AlteTor.Domain;

namespace AlteTor.App.Shell;

/// One selectable panel: its catalogue id, the icon and one-liner the header's picker shows
/// for it, and whether the current display has it at all.
public sealed record PanelKind(string Type, PanelIcon Icon, Localization.Msg About, bool Available);

/// What a panel stands on: the entity kinds it can follow, and whether it follows many at once.
public sealed record PanelFollow(IReadOnlySet<EntityKind> Kinds, bool Many)
{
    /// The default declaration: nothing linkable.
    public static PanelFollow Nothing { get; } = new(new HashSet<EntityKind>(), false);

    /// True only when at least one kind is declared.
    public bool Linkable => Kinds.Count > 0;
}
