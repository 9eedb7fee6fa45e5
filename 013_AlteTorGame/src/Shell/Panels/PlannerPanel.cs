using AlteTor.Game.Shell.Planner;

namespace AlteTor.Game.Shell.Panels;

/// <summary>
/// The planner: today's route, sessions beginning soon, and the
/// shift — and, right beside them, the before-and-after that shows
/// how many people each change lets in.
/// </summary>
public partial class PlannerPanel : PanelView
{
    /// <summary>
    /// Unset until Compose runs; code reading View before then gets null despite the non-nullable
    /// type.
    /// </summary>
    public PlannerView View { get; private set; } = null!;

    protected override void Compose()
    {
        View = new PlannerView(Shell, Shell.Host.Planner, Shell.Host.GameData, Shell.Host.Reactor);
        Body.AddChild(View);
    }
}
