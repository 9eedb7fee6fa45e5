/*
 * Tests the edge cases of the workspace model, each starting from WorkspaceTests.Explore. It
 * covers where a split tab lands, finding an address already open in another window, sending
 * inspections to a chosen window, temporary windows, and resizing a floating group by its edge. It
 * also checks that maximizing keeps the zone sizes and that a damaged saved or shared layout reads
 * as nothing.
 */
using AlteTor.Workspace;
using Xunit;

namespace AlteTor.Tests.Workspace;

/// <summary>The rules the workspace jobs rest on, where a slip would show.</summary>
public sealed class RuleTests
{
    [Theory]
    [InlineData(SplitEdge.Right)]
    [InlineData(SplitEdge.Bottom)]
    public void A_tab_split_against_an_edge_lands_on_that_edge(SplitEdge edge)
    {
        // The inspector's first tab is split off against its own group, so the new group has to
        // sit beside the inspector on the chosen edge.
        var layout = WorkspaceTests.Explore().Main.Layout;
        var inspector = layout.Inspector!;
        var list = inspector.Tabs[0].Id;
        layout.SplitTab(list, inspector.Id, edge);

        // Geometry maps group ids to rectangles; after the split, the moved tab's new group is
        // found through GroupOf.
        var groups = layout.Geometry.Groups;
        var target = groups[inspector.Id];
        var fresh = groups[layout.GroupOf(list)!.Id];
        if (edge == SplitEdge.Right)
        {
            // Split to the right, the new group starts at the target's right edge and at the same
            // top.
            Assert.Equal(target.Right, fresh.X);
            Assert.Equal(target.Y, fresh.Y);
        }
        else
        {
            // Split to the bottom, the new group starts at the target's bottom edge and at the
            // same left.
            Assert.Equal(target.Bottom, fresh.Y);
            Assert.Equal(target.X, fresh.X);
        }
    }

    [Fact]
    public void An_address_open_in_another_window_is_brought_forward_and_inspections_follow_the_target()
    {
        var workspace = WorkspaceTests.Explore();
        var form = PanelAddress.Create("feedback.form");
        // The form opens alone in a second window that is not kept in front.
        var other = workspace.Window(workspace.OpenInNewWindow(form, new ScreenRect(0, 0, 800, 600), keepInFront: false))!;
        List<WorkspaceWindow> activated = [];
        workspace.WindowActivated += activated.Add;
        // The main window is focused first, so bringing the other window forward can be seen.
        workspace.FocusWindow(WindowId.Main);

        // Opening the same address again reuses the tab in the other window and activates that
        // window instead of adding a second tab.
        var again = workspace.Open(form);
        Assert.Same(other, workspace.WindowOf(again));
        Assert.Same(other, activated[^1]);
        Assert.Single(other.Layout.Groups.SelectMany(group => group.Tabs));

        var body = PanelAddress.Create("body", ["b1"]);
        // Inspections started from the main window go to the other window while it is open.
        workspace.SetInspectIn(WindowId.Main, other.Id);
        Assert.Same(other, workspace.WindowOf(workspace.Inspect(WindowId.Main, body, newTab: false, LinkGroup.None)));
        workspace.CloseWindow(other.Id);
        // Once that window is closed, the same inspection lands in the main window.
        Assert.Same(workspace.Main, workspace.WindowOf(workspace.Inspect(WindowId.Main, body, newTab: false, LinkGroup.None)));
    }

    [Fact]
    public void A_temporary_window_takes_fresh_group_ids_and_leaves_nothing_behind()
    {
        var workspace = WorkspaceTests.Explore();
        var layout = workspace.Main.Layout;
        // A saved layout with one right-zone group that reuses the inspector's id and holds a
        // single fleet tab.
        var replayed = new SavedLayout(
            [new SavedZone(ZoneSide.Right, 380, false, new SavedGroup(layout.Inspector!.Id, GroupRole.None,
                [new SavedTab(PanelAddress.Create("fleet"), false, false)], 0, LinkGroup.None))],
            [], null, null);

        var id = workspace.OpenTemporaryWindow(replayed, new ScreenRect(0, 0, 800, 600), StageSetting.Off, "case 12");
        var temporary = workspace.Window(id)!;
        Assert.Equal("case 12", temporary.Temporary);
        // The replayed group gets a new id, so it cannot clash with the inspector that is still in
        // the main window.
        Assert.NotEqual(layout.Inspector.Id, Assert.Single(temporary.Layout.Groups).Id);

        // Closing the last tab and then the window adds nothing to Closed, and the snapshot lists
        // only the main window.
        temporary.Layout.Close(temporary.Layout.FindOpen(PanelAddress.Create("fleet"))!.Id);
        workspace.CloseWindow(id);
        Assert.Empty(workspace.Closed);
        Assert.Single(workspace.Snapshot().Windows);
    }

    [Fact]
    public void A_floating_group_dragged_by_its_left_edge_keeps_its_right_edge_and_minimum()
    {
        var layout = WorkspaceTests.Explore().Main.Layout;
        layout.Float(layout.Open(PanelAddress.Create("help.shortcuts")), new LogicalRect(100, 100, 400, 300));
        var group = layout.Floating[0].Group.Id;

        // Dragging the left edge 250 to the right would leave a width of 150; the result is 300
        // wide at x 200, so the right edge stays at 100 + 400 = 500 and the width stops at 300.
        layout.ResizeFloatingEdges(group, new LogicalRect(100, 100, 400, 300), FrameEdges.Left, 250, 0);
        Assert.Equal(new LogicalRect(200, 100, 300, 300), layout.FloatingOf(group)!.Bounds);
        // A point near the top-left corner of a 300 by 300 frame touches the left and top edges,
        // and a point in the middle touches none.
        Assert.Equal(FrameEdges.Left | FrameEdges.Top,
            FloatingFrame.EdgesAt(new LogicalPoint(2, 10), new LogicalSize(300, 300), 6, 18));
        Assert.Equal(FrameEdges.None, FloatingFrame.EdgesAt(new LogicalPoint(150, 150), new LogicalSize(300, 300), 6, 18));
    }

    [Fact]
    public void A_maximized_group_leaves_the_side_zones_their_size()
    {
        var layout = WorkspaceTests.Explore().Main.Layout;
        var right = layout.Geometry.Zones[ZoneSide.Right];

        layout.ToggleMaximize(layout.Inspector!.Id);
        Assert.Equal(right, layout.Geometry.Zones[ZoneSide.Right]);
    }

    [Fact]
    public void A_damaged_workspace_reads_as_nothing()
    {
        var workspace = WorkspaceTests.Explore();
        // The good JSON from which each damaged string is made.
        var json = WorkspaceJson.Write(workspace.Snapshot());

        Assert.Null(WorkspaceJson.Read("{"));
        // An id changed from 0 to 5, an address rewritten with a space and capitals, or an unknown
        // zone side each make the whole read null instead of a partial restore.
        Assert.Null(WorkspaceJson.Read(json.Replace("\"id\":0", "\"id\":5")));
        Assert.Null(WorkspaceJson.Read(json.Replace("stage.list", "Stage List")));
        Assert.Null(WorkspaceJson.Read(json.Replace("\"right\"", "\"centre\"")));
        // The layout library also reads as null when its windows key is renamed.
        Assert.Null(LayoutLibrary.Read(LayoutLibrary.Empty.KeepLast("pilot", workspace.Snapshot()).Write()
            .Replace("\"windows\"", "\"panes\""), LayoutLibrary.SchemaVersion));
        // Deflates {} and adds the arlayout1: prefix, giving a well-formed share string with no
        // layout inside, which reads as Damaged rather than NotALayout.
        using var output = new MemoryStream();
        using (var deflate = new System.IO.Compression.DeflateStream(output, System.IO.Compression.CompressionLevel.Fastest))
            deflate.Write("{}"u8);
        Assert.Equal(ShareProblem.Damaged,
            LayoutShare.Read("arlayout1:" + System.Buffers.Text.Base64Url.EncodeToString(output.ToArray())).Problem);
    }
}
