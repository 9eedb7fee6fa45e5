/*
 * Builds the announcements admin panel: Compose creates one AnnouncementDeskView from the host's
 * announcement service, reactor and a server clock, and places it in the panel body.
 */
using AlteTor.Game.Shell.Admin;
using Godot;
using GodotBridgeMethodInfo = Godot.Bridge.MethodInfo;
using GodotBridgePropertyInfo = Godot.Bridge.PropertyInfo;

namespace AlteTor.Game.Shell.Panels;

/// <summary>Системные объявления.</summary>
public partial class AdminAnnouncementsPanel : PanelView
{
    public AnnouncementDeskView View { get; private set; } = null!;

    protected override void Compose()
    {
        // The clock is passed as a lambda, so the view reads the server's current UTC time on each
        // call rather than a time fixed when the panel is composed.
        View = new AnnouncementDeskView(
            Shell,
            Shell.Host.AdminAnnouncements,
            Shell.Host.Reactor,
            () => Shell.Host.ServerTime.GetUtcNow());
        Body.AddChild(View);
    }
}
