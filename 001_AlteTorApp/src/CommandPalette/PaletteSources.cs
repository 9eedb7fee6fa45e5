/*
 * Builds the command palette's full list of searchable entries from one snapshot of a window
 * layout, recomputed on every call. Rows are added in a fixed order: commands, catalogue panels
 * not already open, open tabs, layout presets, settings sections with their individual settings,
 * and site links. Each row gets a prefixed string key ("command:", "panel:", "tab:", "layout:",
 * "setting:", "link:") from the key helpers. `Common` is built with those same helpers, so its
 * keys match the keys that `Of` produces. Commands carry a reason from `WhyNot` when they are off,
 * and the staff flag decides which panel types and layout presets appear.
 */
using AlteTor.App.Entry;
using AlteTor.App.Shell;
using AlteTor.Localization;
using AlteTor.Workspace;
using L = AlteTor.Localization.L;

namespace AlteTor.App.CommandPalette;

/// <summary>
/// Every catalogue entry the palette can find, built the moment it opens
/// from what the window holds right now. Commands carry the reason they are off
/// from <c>WhyNot</c>; settings come from <see cref="PaletteSettings"/>; deep
/// panels from <see cref="PanelCatalog"/>.
/// </summary>
public static class PaletteSources
{
    /// <summary>The commands always worth a key — a deliberately short list:
    /// thirty bare rows is what a catalogue looks like, not what a surface is.</summary>
    public static IReadOnlyList<string> Common { get; } =
    [
        CommandKey(ShellAction.OpenSettings),
        PanelKey("notifications"),
        CommandKey(ShellAction.SendFeedback),
        CommandKey(ShellAction.CollapseAll),
        CommandKey(ShellAction.ReopenClosed),
        CommandKey(ShellAction.RestoreLayout),
        PanelKey("help.shortcuts")
    ];

    /// <param name="staff">Whether the admin panel types and layouts belong here —
    /// a staff account only.</param>
    public static IReadOnlyList<PaletteEntry> Of(WindowLayout layout, bool staff = false)
    {
        // The null check runs first, before any row is added.
        ArgumentNullException.ThrowIfNull(layout);
        var entries = new List<PaletteEntry>();

        // Every command row uses its own action as `Shortcut`; `Unavailable` stays null unless
        // `WhyNot` finds a reason for that action in this layout.
        foreach (var (action, label) in Commands(layout))
        {
            entries.Add(new PaletteEntry(CommandKey(action), PaletteKind.Command, label, new PaletteTarget.Run(action))
            {
                Shortcut = action,
                Unavailable = WhyNot(action, layout)
            });
        }

        // Tabs from every group are flattened once and reused twice: to skip panel rows that are
        // already open, and to emit one tab row each.
        var openTabs = layout.Groups.SelectMany(static group => group.Tabs).ToList();
        // Staff see the admin panel types after the regular ones; everyone else sees only
        // `PanelCatalog.ByName`.
        var types = staff
            ? [.. PanelCatalog.ByName, .. PanelCatalog.AdminByName]
            : PanelCatalog.ByName;
        foreach (var type in types)
        {
            var address = PanelAddress.Create(type);

            // A panel already open is reachable as a tab; two rows for one place
            // was noise.
            if (openTabs.Exists(tab => tab.Address.Equals(address))) continue;
            // `Detail` holds the address's string form, so a search can also match on the address
            // text.
            entries.Add(new PaletteEntry(PanelKey(type), PaletteKind.Panel, PanelCatalog.Title(address),
                new PaletteTarget.Open(address))
            {
                Icon = PanelCatalog.KindOf(address).Icon,
                Context = L.Palette.Kind.Panel,
                Detail = address.ToString()
            });
        }

        // When a tab has no args and no options and its type is in `types`, it takes the panel
        // key. For example, an open parameterless "notifications" tab is keyed
        // "panel:notifications", the same key `Common` lists. Any other tab, including an
        // admin-type tab in a non-staff list, is keyed "tab:" plus its id.
        foreach (var tab in openTabs)
        {
            // A parameterless open tab of a listed panel type takes that panel's
            // key, standing in for the panel row skipped above.
            var representable = tab.Address.Args.Count == 0 && tab.Address.Options.Count == 0
                && types.Contains(tab.Address.Type);
            entries.Add(new PaletteEntry(representable ? PanelKey(tab.Address.Type) : $"tab:{tab.Id.Value}",
                PaletteKind.Tab, PanelCatalog.Title(tab.Address), new PaletteTarget.Focus(tab.Id, tab.Address))
            {
                Icon = PanelCatalog.KindOf(tab.Address).Icon,
                Context = L.Palette.Kind.Tab,
                Detail = tab.Address.ToString()
            });
        }

        // The "layout:" key is built from the preset's `Id`, not its label.
        foreach (var (preset, label) in Layouts(staff))
            entries.Add(new PaletteEntry("layout:" + preset.Id, PaletteKind.Layout, label, new PaletteTarget.Layout(preset))
            {
                Context = L.Shell.Layouts
            });

        // Each section adds one row for the section itself, with a null setting name, followed by
        // one row per setting. All of these rows share the section's settings address as `Detail`.
        foreach (var section in SettingsSections.Ordered)
        {
            var sectionAddress = PanelCatalog.SettingsAddress(section).ToString();
            entries.Add(new PaletteEntry("setting:" + section, PaletteKind.Setting, SettingsSections.Title(section),
                new PaletteTarget.Setting(section, null))
            {
                Icon = PanelIcon.Settings,
                Context = L.Shell.Settings,
                Detail = sectionAddress
            });
            // A setting's key joins section and name with a slash, such as "setting:" + section +
            // "/" + name. Its `Context` is the section title, while the section row itself uses
            // the generic settings label.
            foreach (var setting in PaletteSettings.Of(section))
            {
                entries.Add(new PaletteEntry("setting:" + section + "/" + setting.Name, PaletteKind.Setting, setting.Label,
                    new PaletteTarget.Setting(section, setting.Name))
                {
                    Icon = PanelIcon.Settings,
                    Context = SettingsSections.Title(section),
                    Detail = sectionAddress
                });
            }
        }

        // `SiteKey` lowercases the enum name, so `SitePage.News` becomes "link:news".
        foreach (var (page, label) in SitePages())
            entries.Add(new PaletteEntry(SiteKey(page), PaletteKind.Link, label, new PaletteTarget.Site(page))
            {
                Context = L.Palette.Kind.Site
            });

        return entries;
    }

    /// <summary>A command's stable palette-entry id, derived from the action.</summary>
    public static string CommandKey(ShellAction action) => $"command:{action}";

    /// <summary>A site link's stable id.</summary>
    public static string SiteKey(SitePage page) => "link:" + page.ToString().ToLowerInvariant();

    /// <summary>A panel type's stable id.</summary>
    public static string PanelKey(string type) => "panel:" + type;

    /// <summary>
    /// The yield order here sets the order of command rows in the result. Two labels follow the
    /// layout: CollapseAll reads RestoreAll once everything is collapsed, and ToggleMaximize reads
    /// Restore while any group is maximized.
    /// </summary>
    private static IEnumerable<(ShellAction Action, Msg Label)> Commands(WindowLayout layout)
    {
        yield return (ShellAction.OpenSettings, L.Shell.Settings);
        yield return (ShellAction.SendFeedback, L.Shell.SendFeedback);
        yield return (ShellAction.MyFeedback, L.Shell.MyFeedback);
        yield return (ShellAction.Help, L.Shell.Help);
        yield return (ShellAction.Encyclopedia, L.Shell.Encyclopedia);
        yield return (ShellAction.RestoreLayout, L.Shell.RestoreLayout);
        yield return (ShellAction.CollapseAll, layout.CollapsedAll ? L.Shell.RestoreAll : L.Shell.CollapseAll);
        yield return (ShellAction.ReopenClosed, L.Shell.ReopenLast);
        yield return (ShellAction.NewStageWindow, L.Window.NewStageWindow);
        yield return (ShellAction.SignOut, L.Shell.SignOut);
        yield return (ShellAction.Quit, L.Shell.Quit);

        yield return (ShellAction.CloseTab, L.Tab.Close);
        yield return (ShellAction.NextTab, L.Palette.Command.NextTab);
        yield return (ShellAction.PreviousTab, L.Palette.Command.PreviousTab);
        yield return (ShellAction.MoveTabRight, L.Palette.Command.MoveTabRight);
        yield return (ShellAction.MoveTabLeft, L.Palette.Command.MoveTabLeft);
        yield return (ShellAction.MoveTabToNewWindow, L.Palette.Command.MoveTabToNewWindow);
        yield return (ShellAction.RecentTab, L.Palette.Command.RecentTab);
        yield return (ShellAction.TabMenu, L.Palette.Command.TabMenu);
        yield return (ShellAction.ToggleMaximize, layout.MaximizedGroupId is null ? L.Tab.Maximize : L.Tab.Restore);
        yield return (ShellAction.ToggleFullscreen, L.Palette.Command.ToggleFullscreen);

        yield return (ShellAction.Overview, L.Stage.Overview);
        yield return (ShellAction.FrameSelection, L.Stage.Frame);
        yield return (ShellAction.ZoomIn, L.Stage.ZoomIn);
        yield return (ShellAction.ZoomOut, L.Stage.ZoomOut);
        yield return (ShellAction.LevelUp, L.Panels.Shortcuts.LevelUp);
        yield return (ShellAction.TopDownView, L.Stage.GalaxyLevel.TopDown);
        yield return (ShellAction.CameraBack, L.Panels.Shortcuts.Back);
        yield return (ShellAction.CameraForward, L.Panels.Shortcuts.Forward);
        yield return (ShellAction.FlyToSelection, L.Palette.Command.FlyToSelection);
        yield return (ShellAction.OpenInNewTab, L.Palette.Command.OpenInNewTab);
        yield return (ShellAction.OpenInNewWindow, L.Palette.Command.OpenInNewWindow);
    }

    private static IEnumerable<(SitePage Page, Msg Label)> SitePages()
    {
        yield return (SitePage.News, L.Panels.Settings.AboutGame.News);
        yield return (SitePage.Roadmap, L.Panels.Settings.AboutGame.Roadmap);
        yield return (SitePage.Terms, L.Panels.Settings.AboutGame.Terms);
        yield return (SitePage.Privacy, L.Panels.Settings.AboutGame.Privacy);
    }

    /// <summary>
    /// The two sets do not overlap: a non-staff user gets only Explore, and a staff user gets the
    /// five admin presets without Explore.
    /// </summary>
    private static IEnumerable<(LayoutPreset Preset, Msg Label)> Layouts(bool staff)
    {
        if (!staff)
        {
            yield return (LayoutPresets.Explore, L.Preset.Explore);
            yield break;
        }
        yield return (LayoutPresets.AdminOverview, L.Preset.AdminOverview);
        yield return (LayoutPresets.AdminFeedback, L.Preset.AdminFeedback);
        yield return (LayoutPresets.AdminEconomy, L.Preset.AdminEconomy);
        yield return (LayoutPresets.AdminModeration, L.Preset.AdminModeration);
        yield return (LayoutPresets.AdminOperations, L.Preset.AdminOperations);
    }

    /// <summary>Why an action is off right now, in one short phrase.</summary>
    private static Msg? WhyNot(ShellAction action, WindowLayout layout)
    {
        // Resolves the focused group and then that group's active tab. Either may come back null,
        // which `WhyNot`'s arms treat as "no tab".
        var group = layout.FocusedGroupId is { } groupId ? layout.Group(groupId) : null;
        var tab = group?.ActiveId is { } panelId ? layout.Tab(panelId) : null;

        // Arms are tried top to bottom and the first match wins. For CloseTab, the null-tab arm
        // therefore answers NoTab before `tab.Pinned` is read. Tab navigation and moving report
        // NoTab without a focused tab, or OneTab when the focused group holds a single tab.
        // ToggleMaximize stays on with no tab while some group is maximized, so the view can still
        // be restored. RecentTab needs at least two recent tabs. Every other action falls through
        // to null, meaning it is available.
        return action switch
        {
            ShellAction.CloseTab when tab is null => L.Palette.Unavailable.NoTab,
            ShellAction.CloseTab when tab.Pinned => L.Tab.UnpinToClose,
            ShellAction.NextTab or ShellAction.PreviousTab
                or ShellAction.MoveTabRight or ShellAction.MoveTabLeft
                when group is null || tab is null => L.Palette.Unavailable.NoTab,
            ShellAction.NextTab or ShellAction.PreviousTab
                or ShellAction.MoveTabRight or ShellAction.MoveTabLeft
                when group.Tabs.Count < 2 => L.Palette.Unavailable.OneTab,
            ShellAction.ReopenClosed when !layout.AnythingToReopen => L.Shell.NothingClosed,
            ShellAction.TabMenu or ShellAction.MoveTabToNewWindow
                when tab is null => L.Palette.Unavailable.NoTab,
            ShellAction.ToggleMaximize when layout.MaximizedGroupId is null && tab is null => L.Palette.Unavailable.NoTab,
            ShellAction.RecentTab when layout.RecentTabs.Count < 2 => L.Palette.Unavailable.OneTabInWindow,
            _ => null
        };
    }
}
