using AlteTor.App.Shell;
using AlteTor.Domain;
using AlteTor.Localization;
using AlteTor.Workspace;

namespace AlteTor.App.Selection;

/// <summary>
/// The rule that turns a shared selection into page changes, as one pure function so
/// it can be read without rebuilding a window around it.
///
/// <para>
/// Entities and panels are different vocabularies. A star is an <see cref="EntityKind"/>
/// and the panel that shows it is addressed by a <see cref="PanelAddress"/>;
/// <see cref="PanelCatalog.Follows"/> says what a panel follows and
/// <see cref="PanelCatalog.AddressOf"/> where an entity is shown. A panel that is not
/// linkable is never followed.
/// </para>
///
/// <para>
/// Clearing the selection keeps the panel where it is.
/// </para>
/// </summary>
public static class LinkFollow
{
    /// <summary>
    /// What <paramref name="shown"/> does when <paramref name="selection"/> changes.
    /// <paramref name="shown"/> is what the panel is currently showing.
    /// </summary>
    public static FollowChoice For(PanelAddress shown, EntitySelection selection)
    {
        ArgumentNullException.ThrowIfNull(shown);
        ArgumentNullException.ThrowIfNull(selection);

        var follow = PanelCatalog.Follows(shown);

        // A panel that is not linkable answers Same for every selection.
        if (!follow.Linkable)
        {
            return FollowChoice.Same;
        }

        // An empty selection has no primary, and clearing leaves the panel where it is.
        if (selection.Primary is not { } primary)
        {
            return FollowChoice.Same;
        }

        // A panel following many kinds stays Same while the selection holds any of them, and
        // otherwise keeps the primary.
        if (follow.Many)
        {
            return selection.LastOf(follow.Kinds) is { }
                ? FollowChoice.Same
                : new FollowChoice.Keep(primary);
        }

        // A newer entity of a kind this panel does not follow must not steal it from the
        // one it does, so the newest followable entity decides, not the newest
        // entity at all.
        if (selection.LastOf(follow.Kinds) is not { } entity)
        {
            // Nothing followable was selected, so the answer is Keep with the primary, not Same.
            return new FollowChoice.Keep(primary);
        }

        var address = PanelCatalog.AddressOf(entity);

        // A followable entity with no panel address is handled like having no followable entity.
        if (address is null)
        {
            return new FollowChoice.Keep(primary);
        }

        // A panel already showing that address gets Same, so Apply never moves a panel onto
        // itself.
        return address.Equals(shown) ? FollowChoice.Same : new FollowChoice.Follow(address);
    }

    /// <summary>
    /// Apply one group's new selection to every panel of it, in every window. Doing it
    /// from the shell rather than from each panel is what keeps two windows showing the
    /// same group with the same answer.
    /// </summary>
    public static void Apply(WorkspaceModel workspace, LinkGroup group, EntitySelection selection)
    {
        ArgumentNullException.ThrowIfNull(workspace);
        ArgumentNullException.ThrowIfNull(selection);

        if (group == LinkGroup.None)
        {
            return;
        }

        foreach (var window in workspace.Windows)
        {
            foreach (var tabGroup in window.Layout.Groups)
            {
                // Only the active tab of each tab group is asked; a tab group with no active tab
                // is skipped.
                if (tabGroup.LinkGroup != group || tabGroup.Active is not { } tab)
                {
                    continue;
                }

                // Only Follow changes the layout; Same and Keep leave it untouched.
                if (For(tab.Address, selection) is FollowChoice.Follow follow)
                {
                    window.Layout.Follow(tabGroup.Id, follow.Address);
                }
            }
        }
    }

    /// <summary>
    /// What a selected entity is called, in words.
    /// </summary>
    public static Msg Describe(EntityRef entity) => entity.Kind switch
    {
        EntityKind.System => L.Link.Entity.Star(entity.Id),
        EntityKind.Body => L.Link.Entity.Body(PanelCatalog.CodeOf(entity.Id)),
        EntityKind.Station => L.Link.Entity.Station(entity.Id),
        EntityKind.Base => L.Link.Entity.Base(entity.Id),
        EntityKind.Ship => L.Link.Entity.Ship(entity.Id),
        EntityKind.Route => L.Link.Entity.Route(entity.Id),
        EntityKind.Battle => L.Link.Entity.Battle(entity.Id),
        _ => L.Link.Entity.Exchange(entity.Id),
    };
}
