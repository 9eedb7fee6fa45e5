/*
 * Creates a CompanyForm model from host services, a system clock and a Guid factory, then shows it
 * in a FoundingForm view. While the node is bound, a reactor effect sends the tab to the company
 * panel once. The model is disposed at predelete.
 */
using System;
using AlteTor.App.Companies;
using AlteTor.Game.Shell.Companies;
using AlteTor.Workspace;
using Godot;

namespace AlteTor.Game.Shell.Panels;

public partial class CompanyFormPanel : PanelView
{
    private CompanyForm? _form;
    private bool _moved;

    public FoundingForm? View { get; private set; }

    public CompanyForm? Form => _form;

    protected override void Compose()
    {
        AppHost host = Shell.Host;
        _form = new CompanyForm(new CompanyFormOptions(
            host.CompanyGateway, host.Company, host.Reactor, host.MainThread, TimeProvider.System,
            Guid.NewGuid));
        View = new FoundingForm(Shell, _form, host.Reactor);
        Body.AddChild(View);

        IDisposable? follow = null;
        NodeBindings.Bind(this, () => follow = host.Reactor.Effect(Follow), () =>
        {
            follow?.Dispose();
            follow = null;
        });
    }

    public override void _Notification(int what)
    {
        if (what == NotificationPredelete) _form?.Dispose();
    }

    public override void _Ready() => Callable.From(TakeFocus).CallDeferred();

    private void TakeFocus()
    {
        // The deferred call may run after the node is freed or hidden, so focus is skipped in
        // those cases.
        if (!GodotObject.IsInstanceValid(this) || !IsVisibleInTree()) return;
        View?.FocusFirst();
    }

    private void Follow()
    {
        CompanyFormView view = _form!.View.Value;
        // Because && binds tighter than ||, this returns when already moved, or when nothing is
        // founded and the error is not COMPANY_ALREADY_EXISTS.
        if (_moved || view.Founded is null && view.Error?.Code != "COMPANY_ALREADY_EXISTS") return;
        _moved = true;
        Callable.From(() => Shell.Layout.Navigate(Tab.Id, PanelAddress.Create("company")))
            .CallDeferred();
    }
}
