using System;
using System.Linq;
using AlteTor.Api.Admin;
using AlteTor.App;
using AlteTor.App.Admin.Inbox;
using AlteTor.Core.Reactive;
using AlteTor.Workspace;

namespace AlteTor.Game.Shell.Admin;

/// <summary>
/// The shell's end of the inbox: the founding panel's windows are not one tree's to own, so their
/// owner is. The desk binds an inbox to the <b>signed-in gateway</b> (a rebind disposes the old
/// one), the Admin clear empties the inbox and closes the temporary windows, and its dispose
/// unsubscribes and disposes the inbox.
/// </summary>
public sealed class AdminFeedbackDesk : IDisposable
{
    readonly AppHost _host;

    public AdminFeedbackDesk(AppHost host, IAdminFeedbackGateway gateway)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        Use(gateway);
        // Subscribed once here; Use rebinds only the inbox, so the handler stays, and Dispose
        // removes it.
        host.Admin.Cleared += Clear;
    }

    /// <summary>The founding session's inbox.</summary>
    public TeamInbox Inbox { get; private set; }

    /// <summary>
    /// Binds the inbox to a gateway: the old session's inbox is disposed and a new one made for
    /// the given gateway.
    /// </summary>
    public void Use(IAdminFeedbackGateway gateway)
    {
        ArgumentNullException.ThrowIfNull(gateway);
        Inbox?.Dispose(); // the old session's inbox goes first
        Inbox = new TeamInbox(gateway, _host.Reactor, _host.MainThread, TimeProvider.System, _host.Log);
    }

    /// <summary>Clear the inbox and close the temporary windows: nothing of the closed switch remains.</summary>
    public void Clear()
    {
        Inbox.Clear();
        // Copied first, so the loop does not walk Windows while CloseWindow changes it.
        foreach (var window in _host.Workspace.Windows.Where(window => window.Temporary is not null).ToList())
            _host.Workspace.CloseWindow(window.Id);
    }

    public void Dispose()
    {
        _host.Admin.Cleared -= Clear;
        Inbox.Dispose();
    }
}
