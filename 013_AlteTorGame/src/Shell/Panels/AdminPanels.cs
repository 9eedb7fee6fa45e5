/*
 * Each panel class overrides Compose to build one admin view from services held on Shell.Host,
 * keep it in a public property, and add it to Body. Each property is null until Compose runs. The
 * staff, maintenance, payments, releases and transparency views receive Shell, their own service,
 * Host.Admin and Host.Reactor. The ledger, closing check and roadmap views leave out Admin. The
 * status view also leaves out Shell.
 */
using AlteTor.Game.Shell.Admin;
using Godot;

namespace AlteTor.Game.Shell.Panels;

/// <summary>Jamoa ro'yxati: Lives.md «Admin buyruqlari» oynasi.</summary>
public partial class AdminStaffPanel : PanelView
{
    /// <summary>Jamoa ekrani.</summary>
    public StaffTeamView? Team { get; private set; }

    protected override void Compose()
    {
        // Team is assigned before the view is added to Body, so the property already points at the
        // same node that gets attached.
        Team = new StaffTeamView(Shell, Shell.Host.AdminStaff, Shell.Host.Admin, Shell.Host.Reactor);
        Body.AddChild(Team);
    }
}

/// <summary>Maintenance boshqaruvi: Lives.md «Maintenance» buklari.</summary>
public partial class AdminMaintenancePanel : PanelView
{
    /// <summary>Maintenance ekrani.</summary>
    public MaintenanceDeskView? View { get; private set; }

    protected override void Compose()
    {
        // The maintenance service is passed together with the Admin and Reactor objects, which
        // other panels also read from Shell.Host.
        View = new MaintenanceDeskView(Shell, Shell.Host.AdminMaintenance, Shell.Host.Admin, Shell.Host.Reactor);
        Body.AddChild(View);
    }
}

/// <summary>Payments bo'limi.</summary>
public partial class AdminPaymentsPanel : PanelView
{
    /// <summary>Payments ekrani.</summary>
    public PaymentsDeskView? View { get; private set; }

    protected override void Compose()
    {
        View = new PaymentsDeskView(Shell, Shell.Host.AdminPayments, Shell.Host.Admin, Shell.Host.Reactor);
        Body.AddChild(View);
    }
}

/// <summary>Releases ekrani.</summary>
public partial class AdminReleasesPanel : PanelView
{
    /// <summary>Release monitoring ekrani.</summary>
    public ReleaseDeskView? View { get; private set; }

    protected override void Compose()
    {
        View = new ReleaseDeskView(Shell, Shell.Host.AdminReleases, Shell.Host.Admin, Shell.Host.Reactor);
        Body.AddChild(View);
    }
}

/// <summary>Admin ledger explorer so'rovi: Lives.md «Ledger explorer».</summary>
public partial class AdminLedgerPanel : PanelView
{
    /// <summary>Ledger explorer ekrani.</summary>
    public LedgerExplorerView? View { get; private set; }

    protected override void Compose()
    {
        // Unlike the staff, maintenance, payments, releases and transparency views, this view
        // receives no Shell.Host.Admin argument.
        View = new LedgerExplorerView(Shell, Shell.Host.AdminLedger, Shell.Host.Reactor);
        Body.AddChild(View);
    }
}

/// <summary>Yopilish tekshiruvi: Lives.md «Yopilish tekshiruvi» buklari.</summary>
public partial class AdminLedgerCheckPanel : PanelView
{
    /// <summary>Closing check ekrani.</summary>
    public ClosingCheckView? View { get; private set; }

    protected override void Compose()
    {
        // The closing check view likewise gets only Shell, its own service and Reactor.
        View = new ClosingCheckView(Shell, Shell.Host.AdminLedgerCheck, Shell.Host.Reactor);
        Body.AddChild(View);
    }
}

/// <summary>Transparency jurnali.</summary>
public partial class AdminTransparencyPanel : PanelView
{
    /// <summary>Transparency ekrani.</summary>
    public TransparencyDeskView? View { get; private set; }

    protected override void Compose()
    {
        View = new TransparencyDeskView(Shell, Shell.Host.AdminTransparency, Shell.Host.Admin, Shell.Host.Reactor);
        Body.AddChild(View);
    }
}

/// <summary>Roadmap: Lives.md «Roadmap».</summary>
public partial class AdminRoadmapPanel : PanelView
{
    /// <summary>Roadmap ekrani.</summary>
    public RoadmapEditorView? View { get; private set; }

    protected override void Compose()
    {
        // The roadmap editor also receives no Admin object.
        View = new RoadmapEditorView(Shell, Shell.Host.AdminRoadmap, Shell.Host.Reactor);
        Body.AddChild(View);
    }
}

/// <summary>Server status: Lives.md «Server status».</summary>
public partial class AdminStatusPanel : PanelView
{
    /// <summary>Server holati ekrani.</summary>
    public ServerStatusView? View { get; private set; }

    protected override void Compose()
    {
        // This view is the only one here built without a Shell reference, taking just the status
        // service and Reactor.
        View = new ServerStatusView(Shell.Host.AdminStatus, Shell.Host.Reactor);
        Body.AddChild(View);
    }
}
