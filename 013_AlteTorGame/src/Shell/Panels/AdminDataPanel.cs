/*
 * Hosts the game data desk: Compose builds one GameDataDeskView from the host's game-data service,
 * general admin service and reactor, then adds it to the body.
 */
using AlteTor.Game.Shell.Admin;
using Godot;
using GodotBridgeMethodInfo = Godot.Bridge.MethodInfo;
using GodotBridgePropertyInfo = Godot.Bridge.PropertyInfo;

namespace AlteTor.Game.Shell.Panels;

/// <summary>Игровые данные.</summary>
public partial class AdminDataPanel : PanelView
{
    public GameDataDeskView View { get; private set; } = null!;

    protected override void Compose()
    {
        View = new GameDataDeskView(
            Shell,
            Shell.Host.AdminGameData,
            Shell.Host.Admin,
            Shell.Host.Reactor);
        // Adding the view to Body puts it in the scene tree, where Godot can draw it.
        Body.AddChild(View);
    }
}
