using System;
using AlteTor.App.Shell;
using AlteTor.Core.Logging;
using AlteTor.Workspace;
using Godot;

namespace AlteTor.Game.Shell.Panels;

/// <summary>
///   Builds the panel for a workspace tab by translating its immutable address to the shell's
///   panel stack.
///
///   The same address lands on the same panel whatever is open around it. A type the catalog
///   does not offer, or an admin type without an active admin session, shows an unavailable
///   notice rather than a blank tab.
///
///   The factory also owns retargeting an existing view: opening a row that already belongs
///   to the tab's panel moves that panel to the row instead of stacking a second panel within
///   one tab.
/// </summary>
public static class PanelFactory
{
    /// <summary>
    ///   Which address a panel claims to show, so callers can ask whether the row is already
    ///   on screen.
    /// </summary>
    private static readonly StringName AddressMeta = "panel_address";

    /// <summary>
    ///   Builds the panel a tab addresses.
    /// </summary>
    /// <remarks>
    ///   Nothing here fetches.
    /// </remarks>
    /// <param name="shell">
    ///   The shell context the panel reads services and navigation through.
    /// </param>
    /// <param name="tab">
    ///   The tab of interest.
    /// </param>
    /// <returns>
    ///   The built view, parented by no one yet; the caller owns placing it.
    /// </returns>
    /// <exception cref="ArgumentNullException">
    ///   <paramref name="shell" /> or <paramref name="tab" /> is null.
    /// </exception>
    public static PanelView Create(ShellContext shell, Tab tab)
    {
        ArgumentNullException.ThrowIfNull(shell);
        ArgumentNullException.ThrowIfNull(tab);

        var address = tab.Address;
        PanelView view;

        // The catalog is asked first, so a type it marks unavailable never reaches a panel
        // constructor, even when the switch below knows it.
        if (!PanelCatalog.KindOf(address).Available)
        {
            view = new UnavailablePanel();
        }
        else
        {
            // Arms are tried in order and match whole types only, so "feedback" never catches
            // "feedback.new", and "admin.ledger.check" is separate from "admin.ledger". An admin
            // type outside an active admin session, and "premium" during one, falls through to the
            // unavailable notice. The session flag is read once, when the panel is built.
            view = address.Type switch
            {
                "attention" => new AttentionPanel(),
                "stage.list" => new StageListPanel(),
                "notifications" => new NotificationsPanel(),
                "help.shortcuts" => new ShortcutsPanel(),
                "body" => new BodyPanel(),
                "system" => new SystemPanel(),
                "settings" => new SettingsPanel(),
                "roadmap" => new RoadmapPanel(),
                "feedback.new" => new FeedbackFormPanel(),
                "feedback.mine" => new MyFeedbacksPanel(),
                "feedback" => new FeedbackDetailPanel(),
                "premium" when !shell.Host.Admin.Active.Value => new PremiumPanel(),
                "branches" => new BranchesPanel(),
                "catalog" => new CatalogPanel(),
                "company" => new CompanyPanel(),
                "company.new" => new CompanyFormPanel(),
                "planner" => new PlannerPanel(),
                "admin.home" when shell.Host.Admin.Active.Value => new AdminHomePanel(),
                "admin.audit" when shell.Host.Admin.Active.Value => new AdminAuditPanel(),
                "admin.staff" when shell.Host.Admin.Active.Value => new AdminStaffPanel(),
                "admin.feedback" when shell.Host.Admin.Active.Value => new AdminFeedbackPanel(),
                "admin.data" when shell.Host.Admin.Active.Value => new AdminDataPanel(),
                "admin.releases" when shell.Host.Admin.Active.Value => new AdminReleasesPanel(),
                "admin.announcements" when shell.Host.Admin.Active.Value => new AdminAnnouncementsPanel(),
                "admin.roadmap" when shell.Host.Admin.Active.Value => new AdminRoadmapPanel(),
                "admin.status" when shell.Host.Admin.Active.Value => new AdminStatusPanel(),
                "admin.maintenance" when shell.Host.Admin.Active.Value => new AdminMaintenancePanel(),
                "admin.ledger" when shell.Host.Admin.Active.Value => new AdminLedgerPanel(),
                "admin.ledger.check" when shell.Host.Admin.Active.Value => new AdminLedgerCheckPanel(),
                "admin.grants" when shell.Host.Admin.Active.Value => new AdminGrantsPanel(),
                "admin.transparency" when shell.Host.Admin.Active.Value => new AdminTransparencyPanel(),
                "transparency" => new TransparencyPanel(),
                "admin.payments" when shell.Host.Admin.Active.Value => new AdminPaymentsPanel(),
                _ => new UnavailablePanel()
            };
        }

        // Unavailable notices also go through Guarded, so every returned view carries the tab's
        // name and address stamp.
        return Guarded(shell, tab, view, shell.Host.Log);
    }

    /// <summary>
    ///   Bounds what a build may cost: a build that throws is logged and becomes a failed
    ///   notice.
    /// </summary>
    public static PanelView Guarded(ShellContext shell, Tab tab, PanelView view, ClientLog log)
    {
        ArgumentNullException.ThrowIfNull(shell);
        ArgumentNullException.ThrowIfNull(tab);
        ArgumentNullException.ThrowIfNull(view);
        ArgumentNullException.ThrowIfNull(log);

        // Stamped before Build so the address is already set while the panel builds.
        view.Name = $"Panel {tab.Id}";
        view.SetMeta(AddressMeta, tab.Address.ToString());

        try
        {
            view.Build(shell, tab);
            return view;
        }
        catch (Exception exception)
        {
            log.Error("panel", $"The panel {tab.Address} failed to build.", exception);

            // The partly built view is freed here and never handed back, so the caller only ever
            // receives one view per tab.
            view.Free();

            // The failure notice takes the same name and address as the view it replaces, so Shows
            // still matches the tab. An exception from its own Build is not caught.
            var failed = new FailedPanel { Name = $"Panel {tab.Id}" };
            failed.SetMeta(AddressMeta, tab.Address.ToString());
            failed.Build(shell, tab);
            return failed;
        }
    }

    /// <summary>
    ///   Moves a built panel to another address of its own panel and restamps the address so
    ///   a second open of the same row focuses instead of navigating again.
    /// </summary>
    public static bool Retarget(Control view, PanelAddress address)
    {
        ArgumentNullException.ThrowIfNull(view);
        ArgumentNullException.ThrowIfNull(address);

        // A view that is not a PanelView, or one that refuses the address, returns false with its
        // old stamp left as it was.
        if (view is not PanelView panel || !panel.TryNavigate(address))
        {
            return false;
        }

        // Restamped only after navigation succeeds, so the stamp never names an address the panel
        // declined.
        view.SetMeta(AddressMeta, address.ToString());
        return true;
    }

    /// <summary>
    ///   True when a built panel is currently showing the address.
    /// </summary>
    public static bool Shows(Control view, PanelAddress address)
    {
        ArgumentNullException.ThrowIfNull(view);
        ArgumentNullException.ThrowIfNull(address);

        // A view that was never stamped reports false. Addresses are compared by their string
        // form.
        return view.HasMeta(AddressMeta) && (string)view.GetMeta(AddressMeta) == address.ToString();
    }
}
