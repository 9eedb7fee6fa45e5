/*
 * Builds a catalog browser from the host's game data and reactor. It selects the entry named by
 * the tab address when that address resolves to one, then adds the browser to the body.
 */
using AlteTor.App.GameData;
using AlteTor.App.Shell;
using AlteTor.Game.Shell.GameData;
using Godot;

namespace AlteTor.Game.Shell.Panels;

public partial class CatalogPanel : PanelView
{
    public CatalogBrowserView? View { get; private set; }

    protected override void Compose()
    {
        View = new CatalogBrowserView(Shell, Shell.Host.GameData, Shell.Host.Reactor);
        CatalogEntry? selected = PanelCatalog.CatalogEntryOf(Tab.Address);
        if (selected is not null) View.Select(selected);
        Body.AddChild(View);
    }
}
