/*
 * Builds a tab group's tab list, filtered by a title query and grouped into sections by panel
 * kind. Sections appear in the order their kind first occurs among the group's tabs, and items
 * keep tab order within a section.
 */
using AlteTor.Localization;
using AlteTor.Workspace;

namespace AlteTor.App.Shell;

public sealed record TabListItem(PanelId Id, string Title, PanelIcon Icon, bool Active);

public sealed record TabListSection(Msg Name, IReadOnlyList<TabListItem> Items);

public static class AllTabs
{
    public static IReadOnlyList<TabListSection> Of(TabGroup group, Func<PanelAddress, string> title, string query)
    {
        ArgumentNullException.ThrowIfNull(group);
        ArgumentNullException.ThrowIfNull(title);

        var kinds = new List<string>();
        var bins = new Dictionary<string, (Msg Name, List<TabListItem> Items)>(StringComparer.Ordinal);

        foreach (var tab in group.Tabs)
        {
            var name = title(tab.Address);
            // An empty query keeps every tab; otherwise the title from the supplied function must
            // contain the query as TextFolding matches it.
            if (query.Length > 0 && !TextFolding.Contains(name, query))
            {
                continue;
            }

            var kind = PanelCatalog.KindOf(tab.Address);
            if (!bins.TryGetValue(kind.Type, out var bin))
            {
                bin = (PanelCatalog.KindName(tab.Address), new List<TabListItem>());
                bins[kind.Type] = bin;
                kinds.Add(kind.Type);
            }

            // Marked active only when the group has an active id equal to this tab's id, so a
            // group with no active tab marks none.
            bin.Items.Add(new TabListItem(tab.Id, name, kind.Icon, group.ActiveId is { } active && tab.Id == active));
        }

        var sections = new List<TabListSection>(kinds.Count);
        foreach (var kind in kinds)
        {
            var bin = bins[kind];
            sections.Add(new TabListSection(bin.Name, bin.Items));
        }

        return sections;
    }
}
