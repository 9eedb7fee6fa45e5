/*
 * Checks SelectionStore: selections are recorded per link group and handed out only by Deliver,
 * which raises Delivered per group and moves panels linked to that group. One system tab is linked
 * to group A, so delivering A's selection retargets it.
 */
using AlteTor.App.Selection;
using AlteTor.App.Shell;
using AlteTor.Domain;
using AlteTor.Workspace;

namespace AlteTor.Tests.App.Shell;

public sealed class SelectionTests
{
    [Fact]
    public void A_selection_is_marked_then_delivered_once_and_the_linked_panel_follows()
    {
        var workspace = new WorkspaceModel(TimeProvider.System, null);
        var layout = workspace.Main.Layout;
        layout.SetWindowSize(new LogicalSize(1600, 900));
        var tab = layout.Open(PanelCatalog.SystemAddress("AR-0001"));
        layout.SetLinkGroup(layout.GroupOf(tab)!.Id, LinkGroup.A);
        var store = new SelectionStore(workspace);
        List<SelectionDelivery> heard = [];
        store.Delivered += heard.Add;

        var source = new object();
        var system = new EntityRef(EntityKind.System, "AR-0732");
        store.Select(LinkGroup.B, EntitySelection.Of(new EntityRef(EntityKind.Body, "AR-0732-c1")));
        store.Select(LinkGroup.A, EntitySelection.Of(new EntityRef(EntityKind.Body, "AR-0732-c1")), source);
        // Group A's second selection replaces its first, and the source travels with it.
        store.Select(LinkGroup.A, EntitySelection.Of(system), source);
        // A selection in the None group is never delivered.
        store.Select(LinkGroup.None, EntitySelection.Of(system));
        Assert.Empty(heard);

        store.Deliver();
        // Groups are delivered in the order first selected: B before A.
        Assert.Equal([LinkGroup.B, LinkGroup.A], heard.Select(delivery => delivery.Group));
        Assert.Equal(new SelectionDelivery(LinkGroup.A, EntitySelection.Of(system), source), heard[1]);
        // The tab linked to A now shows the selected system.
        Assert.Equal(PanelCatalog.SystemAddress("AR-0732"), layout.Tab(tab)!.Address);

        store.Deliver();
        // A second Deliver with nothing new raises nothing.
        Assert.Equal(2, heard.Count);
    }
}
