/*
 * Builds the staff home panel: a heading with the signed-in role, the home item list, a two-factor
 * note, a lock button, a ledger-check warning, rows of buttons that open admin panels by address,
 * and a table of what the role may do. Compose builds every node once and keeps each permission's
 * labels in _rows. Fill then writes their words and colours from the current role, and runs again
 * on each locale change. The warning's visibility comes from a reactive effect that exists only
 * while the warning is in the scene tree.
 */
using AlteTor.Api.Admin;
using AlteTor.Api.Auth;
using AlteTor.App.Admin;
using AlteTor.App.Admin.Inbox;
using AlteTor.Core.Reactive;
using AlteTor.Game.Kit;
using AlteTor.Game.Shell.Admin;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using AlteTor.Session.Staff;
using AlteTor.Workspace;
using Godot;
using Gd = Godot;
namespace AlteTor.Game.Shell.Panels;

/// <summary>The staff home (Parts VI, IX, XIV): the signed-in role, the lock button, the two-factor
/// note, the admin pages, and what the role may do, yes or no and the limit.</summary>
public partial class AdminHomePanel : PanelView
{
    /// <summary>
    /// One entry per permission, in the order of StaffPermissions.All, added by Compose; Fill and
    /// StateOf read the labels from here rather than rebuilding the rows.
    /// </summary>
    private readonly List<(StaffPermission Permission, Label State, Label Name)> _rows = new();

    /// <summary>The home's item list; a row opens the panel it names.</summary>
    public AdminHomeView Home { get; private set; } = null!;

    /// <summary>Locks the staff session now.</summary>
    public Button LockButton { get; private set; } = null!;

    /// <summary>Opens the audit page.</summary>
    public Button AuditLink { get; private set; } = null!;

    /// <summary>Opens the staff page.</summary>
    public Button StaffLink { get; private set; } = null!;

    /// <summary>The home-screen notice of the last ledger check with findings (Part VIII.2); hidden
    /// while the ledger checks out.</summary>
    public KitAlert LedgerAlert { get; private set; } = null!;

    /// <summary>What the permission list prints for one permission row.</summary>
    public string StateOf(StaffPermission permission) => _rows.Find(row => row.Permission == permission).State?.Text ?? "";

    /// <summary>Whether the row shows refused.</summary>
    public bool RefusedOf(StaffPermission permission)
        => !StaffPermissions.Access(Role, permission).Granted;

    /// <summary>
    /// Read anew on each use; with no role value the panel shows Support's access, and RefusedOf
    /// answers for Support too.
    /// </summary>
    private StaffRole Role => Shell.Host.Admin.Role.Value ?? StaffRole.Support;

    protected override void Compose()
    {
        // Both texts are passed as lambdas, so the title and the role name are evaluated when the
        // heading reads them, not fixed at build time.
        SetHeading(() => L.Admin.Home.Title,
            () => L.Admin.Home.SignedInAs(Shell.Text(AdminTexts.Role(Role))));

        // Open is handed in as the callback for a chosen item, so item clicks go through the
        // kind-to-panel mapping below.
        Home = new AdminHomeView(Shell.Host.AdminHome, Shell.Host.Reactor, Open);
        Body.AddChild(Home);

        var twoFactor = Text(() => L.Admin.Home.TwoFactorOn, Variations.TextBody, wrap: true);
        twoFactor.AddThemeColorOverride("font_color", GamePalette.TextSecondary);
        Body.AddChild(twoFactor);

        LockButton = ActionButton(() => L.Admin.Home.LockNow, null, pressed: Shell.Host.Admin.Lock);
        LockButton.Name = "LockNow";
        Body.AddChild(LockButton);

        // The home-screen notice (Part VIII.2): shown only for a check with findings, and kept current
        // while the home is on screen.
        var check = Shell.Host.AdminLedgerCheck;
        // The finding count falls back to 0 when no check result exists yet; the action pair gives
        // the button label and opens the ledger-check panel.
        LedgerAlert = new KitAlert(AlertKind.Warning,
            () => L.Admin.LedgerCheck.Alert(check.Latest?.FindingCount ?? 0),
            (() => L.Admin.LedgerCheck.OpenCheck,
                () => Shell.Workspace.Open(PanelAddress.Create("admin.ledger.check"))))
        {
            Name = "LedgerAlert",
            Visible = false,
        };
        // Held outside the handlers so the exit handler disposes the same effect that the enter
        // handler made; each re-entry makes a fresh one.
        Effect? alert = null;
        LedgerAlert.TreeEntered += () =>
        {
            // Reading View.Value and discarding it makes the effect depend on the check's view, so
            // the warning's visibility is set again from check.Alert whenever that view changes.
            alert = Shell.Host.Reactor.Effect(() => { _ = check.View.Value; LedgerAlert.Visible = check.Alert; });
            // The check is started only when no refusal is recorded; the task is not awaited, so
            // entering the tree does not wait for it.
            if (check.Refusal is null)
                check.OpenAsync();
        };
        // Disposing stops visibility updates while the panel is off screen; resetting to null
        // keeps a second exit from disposing twice.
        LedgerAlert.TreeExiting += () => { alert?.Dispose(); alert = null; };
        Body.AddChild(LedgerAlert);

        var areas = new HBoxContainer { Name = "Areas" };
        areas.ThemeTypeVariation = Variations.GapSm;
        AuditLink = ActionButton(() => L.Admin.Audit.Title, null, pressed: () =>
            Shell.Workspace.Open(PanelAddress.Create("admin.audit")));
        AuditLink.Name = "OpenAudit";
        areas.AddChild(AuditLink);
        StaffLink = ActionButton(() => L.Admin.Staff.Title, null, pressed: () =>
            Shell.Workspace.Open(PanelAddress.Create("admin.staff")));
        StaffLink.Name = "OpenStaff";
        areas.AddChild(StaffLink);
        Body.AddChild(areas);

        var operations = new HFlowContainer { Name = "Operations" };
        operations.ThemeTypeVariation = Variations.GapSm;
        // Each tuple holds the panel type, the button's node name and its title. The cast on the
        // first title sets the array's element type to Func<Msg>, so the later lambdas convert to
        // it.
        foreach (var (type, button, title) in new[]
        {
            ("admin.data", "OpenData", (Func<Msg>)(() => L.Admin.Data.Title)),
            ("admin.releases", "OpenReleases", () => L.Admin.Releases.Title),
            ("admin.announcements", "OpenAnnouncements", () => L.Admin.Announcements.Title),
            ("admin.roadmap", "OpenRoadmap", () => L.Admin.Roadmap.Title),
            ("admin.status", "OpenStatus", () => L.Admin.Status.Title),
            ("admin.maintenance", "OpenMaintenance", () => L.Admin.Maintenance.Title),
        })
        {
            // The lambda captures this iteration's type, so each button opens its own panel.
            var open = ActionButton(title, null, pressed: () =>
                Shell.Workspace.Open(PanelAddress.Create(type)));
            open.Name = button;
            operations.AddChild(open);
        }
        Body.AddChild(operations);

        var economy = new HFlowContainer { Name = "Economy" };
        economy.ThemeTypeVariation = Variations.GapSm;
        // Same pattern as the operations row; the ledger check is reachable from here as well as
        // from the warning.
        foreach (var (type, button, title) in new[]
        {
            ("admin.ledger", "OpenLedger", (Func<Msg>)(() => L.Admin.Ledger.Title)),
            ("admin.ledger.check", "OpenLedgerCheck", () => L.Admin.LedgerCheck.Title),
            ("admin.grants", "OpenGrants", () => L.Admin.Grants.Title),
            ("admin.transparency", "OpenTransparency", () => L.Admin.Transparency.Title),
            ("admin.payments", "OpenPayments", () => L.Admin.Payments.Title),
        })
        {
            var open = ActionButton(title, null, pressed: () =>
                Shell.Workspace.Open(PanelAddress.Create(type)));
            open.Name = button;
            economy.AddChild(open);
        }
        Body.AddChild(economy);

        Body.AddChild(Text(() => L.Admin.Home.Permissions, Variations.TextTitle));
        foreach (var permission in StaffPermissions.All)
        {
            // Pass lets mouse events reach this control and continue up to its parent.
            var row = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Pass };
            var name = Text(() => AdminTexts.Permission(permission), Variations.TextBody);
            name.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            name.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
            row.AddChild(name);
            // The word – ok – blocked line reads as one unit (Part IX.16), no colour's word alone.
            var state = new Label { ThemeTypeVariation = Variations.TextLabel, MouseFilter = Control.MouseFilterEnum.Pass, HorizontalAlignment = Gd.HorizontalAlignment.Right};
            row.AddChild(state);
            Body.AddChild(row);
            // Recorded so that Fill can rewrite the text and colours of this row in place.
            _rows.Add((permission, state, name));
        }
        // First fill, after every row exists.
        Fill();
    }

    protected override void OnLocaleChanged() => Fill();

    /// <summary>Opens the panel the row names, the feedback queue pre-filtered on new.</summary>
    private void Open(AdminHomeItem item)
    {
        // Kinds with no panel give null, and clicking such an item does nothing.
        var type = AdminHomeItems.PanelOf(item.Kind);
        if (type is null)
            return;
        // The new-feedback item first sets the inbox filter to the New status. The filter task is
        // not awaited, so the panel opens while the filter is still being applied.
        if (item.Kind == "feedback.new")
            Shell.Host.AdminFeedback.Inbox.FilterAsync(InboxFilter.None with
            {
                Statuses = [InternalStatus.New],
            });
        Shell.Workspace.Open(PanelAddress.Create(type));
    }

    private void Fill()
    {
        foreach (var (permission, state, name) in _rows)
        {
            var access = StaffPermissions.Access(Role, permission);
            // A refused permission shows which roles may use it. A granted one shows its limit if
            // it has one, and the allowed word if it has none.
            var word = access.Granted
                ? access.Limit is { } limit
                    ? AdminTexts.Limit(limit)
                    : L.Admin.Home.Allowed
                : AdminTexts.OnlyRolesThatMay(permission);
            state.Text = Shell.Text(word);
            // The tooltip repeats the shown text.
            state.TooltipText = state.Text;
            // Granted rows use the secondary colour for the state word and the full text colour
            // for the name; refused rows mute both.
            var color = access.Granted ? GamePalette.TextSecondary : GamePalette.TextMuted;
            state.AddThemeColorOverride("font_color", color);
            name.AddThemeColorOverride("font_color", access.Granted ? GamePalette.Text : GamePalette.TextMuted);
        }
    }
}
