/*
 * Hosts the ops overview: Compose builds one OpsLauncherDeskView from the host's launch, backup
 * and admin services, hooks and log, and adds it to the panel body.
 */
using AlteTor.Game.Shell.Admin;
using Godot;

using GodotBridgeMethodInfo = Godot.Bridge.MethodInfo;
using GodotBridgePropertyInfo = Godot.Bridge.PropertyInfo;

namespace AlteTor.Game.Shell.Panels;

/// <summary>Ops: статус лаунча, backup actions и аффорданс обновления.</summary>
public sealed partial class AdminOverviewPanel : PanelView
{
    public OpsLauncherDeskView View { get; private set; } = null!;

    protected override void Compose()
    {
        View = new OpsLauncherDeskView(Shell, Shell.Host.AdminLaunch, Shell.Host.AdminBackups, Shell.Host.Admin, Shell.Host.Hooks, Shell.Host.Log);
        // As a child of Body, the desk is drawn and freed together with the panel.
        Body.AddChild(View);
    }
}
