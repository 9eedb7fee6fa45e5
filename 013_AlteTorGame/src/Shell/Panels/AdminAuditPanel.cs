/*
 * Hosts the audit feed: Compose creates one AuditListView bound to the host's audit source and
 * reactor, then adds it to the panel body.
 */
using AlteTor.Game.Shell.Admin;
using Godot;
using GodotBridgeMethodInfo = Godot.Bridge.MethodInfo;
using GodotBridgePropertyInfo = Godot.Bridge.PropertyInfo;
using System.Collections.Generic;

namespace AlteTor.Game.Shell.Panels;

/// <summary>Лента аудита.</summary>
public partial class AdminAuditPanel : PanelView
{
    /// <summary>
    /// The null-forgiving initializer leaves this null until Compose has run.
    /// </summary>
    public AuditListView List { get; private set; } = null!;

    protected override void Compose()
    {
        List = new AuditListView(Shell, Shell.Host.AdminAudit, Shell.Host.Reactor);
        Body.AddChild(List);
    }
}
