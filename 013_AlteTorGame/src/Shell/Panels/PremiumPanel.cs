using AlteTor.Game.Shell.Premium;

namespace AlteTor.Game.Shell.Panels;

/// <summary>
/// The premium map: every line open at once, the shift on top of it,
/// and the conflicts and the unlocks in reach — with the work that
/// informs it trailing along underneath.
/// </summary>
public partial class PremiumPanel : PanelView
{
    /// <summary>
    /// Unset until Compose runs; reading View earlier gets null even though the type says
    /// otherwise.
    /// </summary>
    public PremiumDeskView View { get; private set; } = null!;

    protected override void Compose()
    {
        View = new PremiumDeskView(Shell, Shell.Host.Premium, Shell.Host.Reactor);
        Body.AddChild(View);
    }
}
