/*
 * Tests the workspace model's main jobs. It opens the Explore preset, then moves, splits, closes
 * and reopens tabs. It pops a tab out to a second window and closes that window. It writes the
 * layout as JSON, as a share string and into the named layout library, and reads each one back.
 * Explore also serves RuleTests as their starting workspace, and ReopenClosed takes back what
 * closing a tab or window put on Closed.
 */
using AlteTor.Workspace;
using Xunit;

namespace AlteTor.Tests.Workspace;

/// <summary>The workspace jobs, through the model as the game's host and main shell build it.</summary>
public sealed class WorkspaceTests
{
    private static readonly PanelAddress Shortcuts = PanelAddress.Create("help.shortcuts");
    private static readonly PanelAddress Notifications = PanelAddress.Create("notifications");

    /// <summary>A workspace on the Explore preset in a 1600x900 window, as the main shell opens it.</summary>
    internal static WorkspaceModel Explore()
    {
        var workspace = new WorkspaceModel(TimeProvider.System, null);
        // The window is sized first, so the preset lays out its zones for 1600 by 900.
        workspace.Main.Layout.SetWindowSize(new LogicalSize(1600, 900));
        workspace.Main.Layout.ApplyPreset(LayoutPresets.Explore);
        return workspace;
    }

    [Fact]
    public void The_main_shell_opens_on_Explore_with_the_shortcuts_floating_over_the_centre()
    {
        var workspace = Explore();
        var layout = workspace.Main.Layout;
        workspace.Main.StageView = null;
        var shortcuts = layout.Open(Shortcuts);
        var center = layout.Geometry.Unobstructed;
        // Places the float 16 in from the centre's left and 16 above its bottom: 868 - 16 - 300 =
        // 552.
        layout.Float(shortcuts, new LogicalRect(center.X + 16, center.Bottom - 16 - 300, 360, 300));
        layout.Activate(layout.Inspector!.Tabs[0].Id);

        // The centre is what the right zone leaves of the window above the status bar.
        Assert.Equal(new LogicalRect(0, 0, 1600 - 380, 900 - 32), center);
        var floating = Assert.Single(layout.Floating);
        Assert.Equal(shortcuts, Assert.Single(floating.Group.Tabs).Id);
        // x is 0 + 16 and y is 552, with the 360 by 300 size unchanged.
        Assert.Equal(new LogicalRect(16, 552, 360, 300), floating.Bounds);
        // The floating group keeps the right zone as its home side.
        Assert.Equal(ZoneSide.Right, floating.Home);
        Assert.Equal("stage.list", layout.Inspector.Active!.Address.ToString());
        // Activating the inspector's tab also makes its group the focused one.
        Assert.Equal(layout.Inspector.Id, layout.FocusedGroupId);
    }

    [Fact]
    public void Tabs_move_split_close_and_reopen()
    {
        var workspace = Explore();
        var layout = workspace.Main.Layout;
        var inspector = layout.Inspector!;
        var notifications = layout.Open(Notifications, side: ZoneSide.Left);
        // Moving the only tab of the left zone into the inspector leaves the left zone empty.
        layout.MoveTab(notifications, inspector.Id, 0);
        Assert.Same(inspector, layout.GroupOf(notifications));
        Assert.True(layout.Zone(ZoneSide.Left).IsEmpty);

        // Splitting the tab off to the inspector's bottom turns the right zone's root into a Split
        // with two children.
        layout.SplitTab(notifications, inspector.Id, SplitEdge.Bottom);
        var split = Assert.IsType<Split>(layout.Zone(ZoneSide.Right).Root);
        Assert.Equal(2, split.Children.Count);

        layout.SetDirty(notifications, true);
        // A dirty tab stays open unless evenIfDirty is set; once it closes, the split collapses
        // back to the inspector alone as the root.
        Assert.Equal(CloseResult.Dirty, layout.Close(notifications));
        Assert.Equal(CloseResult.Closed, layout.Close(notifications, evenIfDirty: true));
        Assert.Same(inspector, layout.Zone(ZoneSide.Right).Root);

        // Reopening puts the tab back in the right zone, where it was closed, and takes its entry
        // off Closed.
        workspace.ReopenClosed();
        var reopened = layout.FindOpen(Notifications);
        Assert.NotNull(reopened);
        Assert.Equal(ZoneSide.Right, layout.SideOf(reopened.Id));
        Assert.Empty(workspace.Closed);
    }

    [Fact]
    public void A_second_window_takes_tabs_and_closes_as_one_entry()
    {
        var workspace = Explore();
        var main = workspace.Main;
        // These bounds and this mode are checked again after the second window has closed.
        workspace.SetBounds(WindowId.Main, new ScreenRect(0, 0, 1600, 900), WindowMode.Maximized);
        List<WorkspaceWindow> opened = [], closed = [];
        workspace.WindowOpened += opened.Add;
        workspace.WindowClosed += closed.Add;

        var attention = main.Layout.FindOpen(PanelAddress.Create("attention"))!.Id;
        // PopOut moves the attention tab into a new window kept in front and raises WindowOpened
        // for it.
        var id = workspace.PopOut(attention, new ScreenRect(100, 100, 800, 600), keepInFront: true);
        var second = Assert.Single(opened);
        Assert.Equal(id, second.Id);
        Assert.Same(second, workspace.WindowOf(attention));
        Assert.True(second.KeepInFront);
        var list = main.Layout.FindOpen(PanelAddress.Create("stage.list"))!.Id;
        // After the stage list also moves to the second window's left zone, the main layout has no
        // groups left.
        workspace.MoveTab(list, second.Id, new TabPlace.InZone(ZoneSide.Left));
        Assert.Equal(ZoneSide.Left, second.Layout.SideOf(list));
        Assert.Empty(main.Layout.Groups);

        workspace.CloseWindow(second.Id);
        Assert.Same(second, Assert.Single(closed));
        Assert.Same(main, Assert.Single(workspace.Windows));
        // Closing the second window records one ClosedWindow entry holding both tabs and leaves
        // the main window's bounds and mode as they were.
        Assert.Equal(2, Assert.IsType<ClosedWindow>(Assert.Single(workspace.Closed)).TabCount);
        Assert.Equal(new ScreenRect(0, 0, 1600, 900), main.Bounds);
        Assert.Equal(WindowMode.Maximized, main.Mode);

        // Reopening brings back a window other than the main one, with the attention tab open in
        // it.
        workspace.ReopenClosed();
        Assert.NotNull(Assert.Single(workspace.Windows, window => !window.IsMain).Layout.FindOpen(PanelAddress.Create("attention")));
    }

    [Fact]
    public void Saved_layouts_read_back_as_written()
    {
        var workspace = Explore();
        var layout = workspace.Main.Layout;
        // A floating tab, a tab opened and closed in the bottom zone, and a second window give the
        // snapshot a float, a closed entry and two windows.
        layout.Float(layout.Open(Shortcuts), new LogicalRect(40, 60, 360, 300));
        layout.Close(layout.Open(Notifications, side: ZoneSide.Bottom));
        workspace.OpenInNewWindow(PanelAddress.Create("fleet"), new ScreenRect(10, 20, 800, 600), keepInFront: false);
        var snapshot = workspace.Snapshot();
        var json = WorkspaceJson.Write(snapshot);

        var restored = new WorkspaceModel(TimeProvider.System, null);
        restored.Restore(WorkspaceJson.Read(json)!);
        // Restoring and then writing again gives exactly the same JSON text.
        Assert.Equal(json, WorkspaceJson.Write(restored.Snapshot()));
        Assert.Equal(2, restored.Windows.Count);

        var shared = LayoutShare.Read(LayoutShare.Write(snapshot));
        Assert.Equal(ShareProblem.None, shared.Problem);
        // The share string leaves out closed entries, so it matches the snapshot written
        // WithoutClosed.
        Assert.Equal(WorkspaceJson.Write(snapshot.WithoutClosed()), WorkspaceJson.Write(shared.Workspace!));
        Assert.Equal(ShareProblem.NotALayout, LayoutShare.Read("not a layout").Problem);

        var library = LayoutLibrary.Empty.SaveNamed("pilot", "Night shift", snapshot, camera: false);
        var read = LayoutLibrary.Read(library.Write(), LayoutLibrary.SchemaVersion)!;
        // The library entry stored under pilot also leaves out closed entries.
        Assert.Equal(WorkspaceJson.Write(snapshot.WithoutClosed()), WorkspaceJson.Write(Assert.Single(read.Named("pilot")).Workspace));
        // Taken ignores case, a name made only of whitespace is Empty, and 41 characters is
        // TooLong.
        Assert.Equal(LayoutNameProblem.Taken, read.Check("pilot", "night SHIFT"));
        Assert.Equal(LayoutNameProblem.Empty, read.Check("pilot", " \t"));
        Assert.Equal(LayoutNameProblem.TooLong, read.Check("pilot", new string('x', 41)));
    }
}
