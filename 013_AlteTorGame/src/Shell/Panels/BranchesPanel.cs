/*
 * Fills the panel body with one branch-cards view built from the host's game data and reactor.
 */
using AlteTor.Game.Shell.GameData;
using Godot;

namespace AlteTor.Game.Shell.Panels;

public partial class BranchesPanel : PanelView
{
    public BranchCardsView? View { get; private set; }

    protected override void Compose()
    {
        View = new BranchCardsView(Shell, Shell.Host.GameData, Shell.Host.Reactor);
        Body.AddChild(View);
    }
}
