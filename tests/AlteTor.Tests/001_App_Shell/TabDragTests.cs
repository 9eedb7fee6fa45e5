/*
 * Drives a tab drag with screen-space pointer moves over one window's drop layout and checks what
 * it would do. Each Move gets the current window list. Dragging turns on only past a threshold,
 * and Target names the group slot, dock zone, floating rect or new window under the pointer. Drop
 * hands the target back once and null afterwards.
 */
using AlteTor.App.Shell;
using AlteTor.Workspace;

namespace AlteTor.Tests.App.Shell;

public sealed class TabDragTests
{
    private static readonly GroupId Group = new(1);

    // One window at (100, 100), its one docked group on the left half holding two tabs.
    private static readonly DropWindow Main = new(WindowId.Main, new ScreenRect(100, 100, 800, 600), 1,
        new LogicalRect(0, 0, 800, 576),
        [new DropGroup(Group, new LogicalRect(0, 0, 400, 576), new LogicalRect(0, 0, 400, 28),
            [new LogicalRect(0, 0, 100, 28), new LogicalRect(100, 0, 100, 28)], Floating: false)],
        new Dictionary<ZoneSide, LogicalRect>());

    [Fact]
    public void A_press_becomes_a_drag_past_the_threshold_and_targets_what_lies_under_the_pointer()
    {
        // The press at screen (150, 114) is window-local (50, 14) at scale 1, inside the first tab
        // of the group's header.
        var drag = new TabDrag(new PanelId(7), WindowId.Main, Group, alone: false, new ScreenPoint(150, 114), 1, new LayoutRules(), acrossWindows: true);

        // A move of two pixels each way stays under the threshold, so there is neither a target
        // nor a drop.
        drag.Move(new ScreenPoint(152, 116), [Main]);
        Assert.False(drag.Dragging);
        Assert.Null(drag.Drop() ?? drag.Target);

        drag = new TabDrag(new PanelId(7), WindowId.Main, Group, alone: false, new ScreenPoint(150, 114), 1, new LayoutRules(), acrossWindows: true);
        drag.Move(new ScreenPoint(320, 114), [Main]);
        Assert.True(drag.Dragging);
        // Local (220, 14) lies in the header past both 100-wide tabs, so the tab goes to the end,
        // index 2.
        Assert.Equal(new TabPlace.InGroup(Group, 2), drag.Target!.Place);

        // Its own group's middle moves nothing; a window edge docks; free space floats.
        drag.Move(new ScreenPoint(300, 400), [Main]);
        Assert.Null(drag.Target);
        drag.Move(new ScreenPoint(110, 400), [Main]);
        // Local x 10 is at the window's left edge, and the dock preview is 260 wide over the full
        // 576 height.
        Assert.Equal(new DropTarget.Dock(WindowId.Main, ZoneSide.Left, new LogicalRect(0, 0, 260, 576), IntoZone: false), drag.Target);
        drag.Move(new ScreenPoint(700, 300), [Main]);
        // The floating rect's corner is 48 left and 17 up of the pointer at local (600, 200).
        Assert.Equal(new TabPlace.Floating(new LogicalRect(552, 183, 360, 420)), drag.Target!.Place);

        drag.Move(new ScreenPoint(2000, 2000), [Main]);
        // Outside every window with acrossWindows on, the drop opens a new window in screen
        // coordinates, again 48 left and 17 up of the pointer.
        Assert.Equal(new DropTarget.NewWindow(new ScreenRect(1952, 1983, 360, 420)), drag.Drop());
        Assert.Null(drag.Drop());

        // With acrossWindows off, the drag still starts past the threshold but nothing outside the
        // window is a target.
        var pinned = new TabDrag(new PanelId(7), WindowId.Main, Group, alone: false, new ScreenPoint(150, 114), 1, new LayoutRules(), acrossWindows: false);
        pinned.Move(new ScreenPoint(2000, 2000), [Main]);
        Assert.True(pinned.Dragging);
        Assert.Null(pinned.Target);
    }
}
