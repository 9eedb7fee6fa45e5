/*
 * Tests the command palette: a PaletteSession searches commands for a layout and localizer, orders
 * rows with a shared PaletteRecency and calls into IPaletteCommands when a row is chosen. Commands
 * records each call in Done so the test sees what ran. The recency outlives a session, so a second
 * session over it ranks by the first session's choice.
 */
using AlteTor.App.CommandPalette;
using AlteTor.App.Entry;
using AlteTor.App.Shell;
using AlteTor.Localization;
using AlteTor.Tests.Workspace;
using AlteTor.Workspace;

namespace AlteTor.Tests.App.Shell;

public sealed class PaletteTests
{
    /// <summary>What the host's palette commands were asked to do.</summary>
    private sealed class Commands : IPaletteCommands
    {
        /// <summary>
        /// Each call is stored as the value it received, a tuple for ShowSetting.
        /// </summary>
        public List<object> Done { get; } = [];
        public void Run(ShellAction action) => Done.Add(action);
        public void ShowSetting(string section, string control) => Done.Add((section, control));
        public void MoveToNewWindow(PanelId id) => Done.Add(id);
        public void ApplyPreset(LayoutPreset preset) => Done.Add(preset);
        public void OpenSite(SitePage page) => Done.Add(page);
    }

    [Fact]
    public void A_search_finds_commands_recency_puts_the_used_one_first_and_choosing_runs_it()
    {
        var layout = WorkspaceTests.Explore().Main.Layout;
        var commands = new Commands();
        var recency = new PaletteRecency();
        var localizer = new Localizer(Languages.Embedded(), "en", _ => { });

        // Index of the row with the given title, or -1 if none.
        int Place(PaletteResults results, string title) => results.Rows.ToList().FindIndex(row => row.Title == title);
        var session = new PaletteSession(layout, localizer, recency, commands);
        var first = session.Search("tab");
        Assert.True(Place(first, "Next tab") < Place(first, "Previous tab"));

        var previous = first.Rows[Place(first, "Previous tab")];
        // Highlights are matched character positions: tab sits at 9 to 11 in Previous tab.
        Assert.Equal([9, 10, 11], previous.Highlights);
        Assert.True(session.Choose(previous));
        Assert.Equal([ShellAction.PreviousTab], commands.Done);

        var again = new PaletteSession(layout, localizer, recency, commands);
        var second = again.Search("tab");
        // Chosen once, Previous tab now outranks Next tab and leads the empty search under Recent.
        Assert.True(Place(second, "Previous tab") < Place(second, "Next tab"));
        Assert.Equal(("Previous tab", PaletteGroup.Recent), (again.Search("").Rows[0].Title, again.Search("").Rows[0].Group));

        // A typed address is one row; one whose arguments do not parse cannot be chosen.
        var bad = again.Search("settings/nowhere").Rows.Single();
        Assert.False(bad.Entry.Enabled);
        Assert.False(again.Choose(bad));
        Assert.True(again.Choose(again.Search("settings/controls").Rows.Single()));
        // settings/controls names a section with no control, so ShowSetting receives null for it.
        Assert.Equal(("controls", (string?)null), commands.Done[^1]);
    }
}
