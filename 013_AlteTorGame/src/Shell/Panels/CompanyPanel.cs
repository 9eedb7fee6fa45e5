/*
 * Fills the panel body with one company card bound to the host's company state and reactor.
 */
using AlteTor.Game.Shell.Companies;
using Godot;

namespace AlteTor.Game.Shell.Panels;

public partial class CompanyPanel : PanelView
{
    public CompanyCard? View { get; private set; }

    protected override void Compose()
    {
        View = new CompanyCard(Shell, Shell.Host.Company, Shell.Host.Reactor);
        Body.AddChild(View);
    }
}
