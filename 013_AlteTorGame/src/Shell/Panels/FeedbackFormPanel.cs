namespace AlteTor.Game.Shell.Panels;

using System.Linq;
using AlteTor.App.Feedback;
using AlteTor.Game.Input;
using AlteTor.Game.Kit;
using AlteTor.Game.Shell;
using AlteTor.Game.Shell.Feedback;
using AlteTor.Workspace;
using Godot;

/// <summary>The feedback form as a tab of its own.</summary>
public partial class FeedbackFormPanel : PanelView
{
    public FeedbackFormView View { get; private set; } = null!;

    public override bool CanEscape => true;

    public override void Escape() => Close();

    /// <summary>Closing the tab abandons a report that was never sent.</summary>
    public override void DiscardUnsent() => Shell.Host!.Feedback.Service.Form.Discard();

    /// <summary>The two feedback addresses open one another; anything else is another tab's business.</summary>
    public override bool TryNavigate(PanelAddress address) => FeedbackAddresses.IsForm(address);

    protected override void Compose()
    {
        // Only an address that carries options opens the form, and the report's origin is read
        // from those options.
        if (Tab.Address.Options.Count > 0)
        {
            FeedbackForm form = Shell.Host!.Feedback.Service.Form;
            FeedbackOrigin origin = FeedbackAddresses.OriginOf(Tab.Address);
            // When another tab already shows the form, it is opened through the variant for a form
            // that is already on screen.
            if (OpenElsewhere()) form.OpenWhileShownAsync(origin, Shell.FeedbackScene);
            else form.OpenAsync(origin, Shell.FeedbackScene);
            // Deferred so the address is settled after Compose has finished. Until then the tab
            // keeps its optioned address.
            Callable.From(SettleAddress).CallDeferred();
        }

        View = new FeedbackFormView();
        // Unsaved edits are reported to the layout as this tab's dirty flag.
        View.Build(Shell, Close, dirty => Shell.Layout.SetDirty(Tab.Id, dirty));
        Body.AddChild(View);
    }

    /// <summary>Focus the form once it is on stage.</summary>
    public override void _Ready() => Callable.From(TakeFocus).CallDeferred();

    /// <summary>Cancel closes the form, but only from inside it, and not while a Save is being retaken or an overlay is open.</summary>
    public override void _Input(InputEvent @event)
    {
        if (!@event.IsActionPressed(UiActions.Cancel, false, true) || @event.IsEcho()) return;

        Control? focus = GetViewport().GuiGetFocusOwner();
        // A non-null Retake means a Save is being retaken, so Cancel is left to that step.
        bool inForm = focus is not null && IsAncestorOf(focus) && View.Retake is null;
        if (!inForm || KitOverlay.Find(this) is { Open.Count: > 0 }) return;

        // Marked handled before escaping, so no other node acts on the same Cancel press.
        GetViewport().SetInputAsHandled();
        Shell.Escape();
    }

    /// <summary>Focus the form's first field, then the group holding this panel.</summary>
    public void TakeFocus()
    {
        // The deferred call can arrive after the panel was freed or hidden.
        if (!IsInstanceValid(this) || !IsVisibleInTree()) return;
        View.FocusFirst();
        GroupView.Holding(this)?.TakeFocus();
    }

    /// <summary>Closes this tab.</summary>
    private void Close() => Shell.Layout.Close(Tab.Id, evenIfDirty: true);

    /// <summary>Another tab already has the form open.</summary>
    private bool OpenElsewhere() => Shell.Workspace.Windows.Any(window =>
        window.Layout.FindOpen(FeedbackAddresses.Form) is { } tab && tab.Id != Tab.Id);

    /// <summary>
    /// Either hand over to the tab that already has the form and close this one, or rewrite this
    /// tab to the bare form address so it carries no options.
    /// </summary>
    private void SettleAddress()
    {
        if (OpenElsewhere())
        {
            Close();
            Shell.Workspace.Open(FeedbackAddresses.Form, false);
        }
        else Shell.Layout.Navigate(Tab.Id, FeedbackAddresses.Form);
    }
}
