using Godot;
using AlteTor.Contracts.Admin;
using AlteTor.Game.Shell.Admin;

namespace AlteTor.Game.Shell.Panels;

/// <summary>
/// Пульт заявок в выдачу (фаза admin): панель размещает пульт заявок
/// и передаёт ему сервисы выдачи, администрирования и реактора оболочки.
/// </summary>
public partial class AdminGrantsPanel : PanelView
{
    /// <summary>Жива подача пульта.</summary>
    public GrantsDeskView View { get; private set; }

    /// <summary>
    /// View stays null until Compose runs, so it must not be read earlier.
    /// </summary>
    protected override void Compose()
    {
        View = new GrantsDeskView(Shell, Shell.Host.AdminGrants,
            Shell.Host.Admin, Shell.Host.Reactor);
        // The desk goes inside Body, not directly under the panel.
        Body.AddChild(View);
    }
}
