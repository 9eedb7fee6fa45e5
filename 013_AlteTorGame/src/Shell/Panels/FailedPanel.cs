/*
 * Shows an error empty state whose reload button raises ReloadRequested, with a report-problem
 * button centred beneath it.
 */
using AlteTor.Game.Kit;
using AlteTor.Game.Shell.Feedback;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using Godot;

namespace AlteTor.Game.Shell.Panels;

// Opening could not finish. Reload asks to try again and the problem can be
// reported.
public partial class FailedPanel : PanelView
{
    public event Action? ReloadRequested;

    public EmptyState? State { get; private set; }
    public KitButton? Report { get; private set; }

    protected override void Compose()
    {
        State = new EmptyState();
        State.Build(Shell, Icon.Error,
            () => L.Panels.Failed.Title,
            () => L.Panels.Failed.Body,
            () => L.Panels.Failed.Reload,
            () => ReloadRequested?.Invoke());
        Body.AddChild(State);

        Report = ReportProblem.Button(Shell, () => null);
        // Centres the report button rather than stretching it across Body.
        Report.SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
        Body.AddChild(Report);
    }
}
