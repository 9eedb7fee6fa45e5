using AlteTor.App;
using AlteTor.App.Kit;
using AlteTor.Workspace;

namespace AlteTor.Tests.App.Shell;

/// <summary>The rules under the game's windows and menus: the monitor scale, the menu's keyboard cursor
/// and its hover timer.</summary>
public sealed class KitAndScaleTests
{
    [Fact]
    public void The_monitor_scale_comes_from_the_density_on_Windows_and_X11_and_from_the_screen_elsewhere()
    {
        Assert.Equal(1.25, UiScale.OsScale("Windows", 1, 120));
        // A measured X11 density goes to the nearest quarter and never below 1.
        Assert.Equal(1.5, UiScale.OsScale("X11", 1, 141));
        Assert.Equal(1, UiScale.OsScale("X11", 1, 80));
        Assert.Equal(2, UiScale.OsScale("macOS", 2, 220));
        Assert.Equal(1, UiScale.OsScale("headless", 1, 0));
    }

    [Fact]
    public void The_menu_cursor_passes_over_separators_and_wraps_only_when_asked()
    {
        bool[] stops = [true, false, true, true, false];
        Assert.Equal(2, ListCursor.Move(stops, 0, 1, wrap: true));
        Assert.Equal(0, ListCursor.Move(stops, 3, 1, wrap: true));
        Assert.Equal(3, ListCursor.Move(stops, 3, 1, wrap: false));
        Assert.Equal(3, ListCursor.Move(stops, 0, -1, wrap: true));
        Assert.Equal(0, ListCursor.Move(stops, null, 1, wrap: true));
        Assert.Equal(3, ListCursor.End(stops));
        Assert.Null(ListCursor.Home([false, false]));
    }

    [Fact]
    public void A_submenu_opens_after_a_rest_stays_open_on_the_way_to_it_and_closes_when_the_pointer_rests_elsewhere()
    {
        var time = new TestClock();
        var hover = new MenuHover(time);
        // Entry 1 carries a submenu; the entries are 20 high, the submenu opens to the right at x 200.
        hover.Move(new LogicalPoint(50, 30), 1, hasSubmenu: true);
        Assert.Null(hover.Poll());
        time.Advance(MenuHover.Dwell);
        Assert.Equal(new MenuHoverAction(MenuHoverKind.Open, 1), hover.Poll());
        hover.Opened(1, new LogicalRect(200, 20, 150, 200));

        // Heading for the submenu across entry 2 decides nothing, however long it takes.
        hover.Move(new LogicalPoint(120, 50), 2, hasSubmenu: false);
        time.Advance(MenuHover.Dwell);
        Assert.Null(hover.Poll());

        // Moving away from it and resting on entry 2 closes it.
        hover.Move(new LogicalPoint(60, 52), 2, hasSubmenu: false);
        time.Advance(MenuHover.Dwell);
        Assert.Equal(new MenuHoverAction(MenuHoverKind.Close, 1), hover.Poll());
    }
}
