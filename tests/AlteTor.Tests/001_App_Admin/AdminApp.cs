using AlteTor.Api.Admin;
using AlteTor.Api.Auth;
using AlteTor.App;
using AlteTor.App.Admin;
using AlteTor.App.Admin.Inbox;
using AlteTor.App.Entry;
using AlteTor.App.Startup;
using AlteTor.Core;
using AlteTor.Core.Logging;
using AlteTor.Core.Reactive;
using AlteTor.Session;
using AlteTor.Stubs.GameServer;
using AlteTor.Tests.App.Online;

namespace AlteTor.Tests.App.Admin;

/// <summary>
/// The client's staff console as AppHost composes it — the online stack, the entry flow, the admin mode
/// and every desk over the gateways of 012 — against the stand-in backend on loopback. The main thread and
/// the reactor are pumped by the test, as the frame loop pumps them in the game.
/// </summary>
internal sealed class AdminApp : IDisposable
{
    public const string Password = OnlineApp.Password;
    public const string Reason = "Asked for in the support case.";

    private readonly OnlineApp _app;

    public AdminApp(GameServerApp server, ITokenVault? vault = null)
    {
        _app = new OnlineApp(server, vault);
        Admin = new AdminMode(new AdminModeOptions(Entry, Online.Session, Online.TwoFactor, Reactor, Main, TimeProvider.System));
        Audit = new AdminAudit(new AdminAuditOptions(new HttpAdminAuditGateway(Online.Api, Online.Caller), Admin, Reactor, Main));
        Staff = new AdminStaff(new AdminStaffOptions(new HttpAdminStaffGateway(Online.Api, Online.Caller), Admin, Reactor, Main));
        Inbox = new TeamInbox(new HttpAdminFeedbackGateway(Online.Api, Online.Caller), Reactor, Main, TimeProvider.System, Log);
        GameData = new AdminGameData(new AdminGameDataOptions(
            new HttpAdminGameDataGateway(Online.Api, Online.Caller), Admin, Reactor, Main, () => server.State.UniverseTime));
        var operations = new HttpAdminOperationsGateway(Online.Api, Online.Caller);
        Releases = new AdminReleases(new AdminReleasesOptions(operations, Admin, Reactor, Main, TimeProvider.System));
        Maintenance = new AdminMaintenance(new AdminMaintenanceOptions(new HttpAdminMaintenanceGateway(Online.Api, Online.Caller), Admin, Reactor, Main));
        Announcements = new AdminAnnouncements(new AdminAnnouncementsOptions(operations, Admin, Reactor, Main));
        Roadmap = new AdminRoadmap(new AdminRoadmapOptions(operations, Admin, Reactor, Main));
        Status = new AdminStatus(new AdminStatusOptions(operations, Admin, Reactor, Main));
        Home = new AdminHome(new AdminHomeOptions(new HttpAdminHomeGateway(Online.Api, Online.Caller), Admin, Reactor, Main));
        var ledger = new HttpAdminLedgerGateway(Online.Api, Online.Caller);
        var ledgerOptions = new AdminLedgerOptions(ledger, ledger, Admin, Reactor, Main);
        Ledger = new AdminLedger(ledgerOptions);
        LedgerCheck = new AdminLedgerCheck(ledgerOptions);
        Grants = new AdminGrants(ledgerOptions);
        Transparency = new AdminTransparency(new AdminTransparencyOptions(new HttpAdminTransparencyGateway(Online.Api, Online.Caller), Admin, Reactor, Main));
        Payments = new AdminPayments(new AdminPaymentsOptions(new HttpAdminPaymentsGateway(Online.Api, Online.Caller), Admin, Reactor, Main));
    }

    public GameServerApp Server => _app.Server;
    public ManualMainThread Main => _app.Main;
    public Reactor Reactor => _app.Reactor;
    public ClientLog Log => _app.Log;
    public OnlineServices Online => _app.Online;
    public EntryFlow Entry => _app.Entry;
    public AdminMode Admin { get; }
    public AdminAudit Audit { get; }
    public AdminStaff Staff { get; }
    public TeamInbox Inbox { get; }
    public AdminGameData GameData { get; }
    public AdminReleases Releases { get; }
    public AdminMaintenance Maintenance { get; }
    public AdminAnnouncements Announcements { get; }
    public AdminRoadmap Roadmap { get; }
    public AdminStatus Status { get; }
    public AdminHome Home { get; }
    public AdminLedger Ledger { get; }
    public AdminLedgerCheck LedgerCheck { get; }
    public AdminGrants Grants { get; }
    public AdminTransparency Transparency { get; }
    public AdminPayments Payments { get; }

    public string Email => _app.Email;

    public void Remember(string email) => _app.Remember(email);

    /// <summary>The code the account's authenticator shows now.</summary>
    public string Code => Server.State.TotpCode(Email)!;

    /// <summary>An owner made on the server, signed in through the entry flow with their second factor: the console opens.</summary>
    public async Task<AdminApp> StaffAsync(string email = "owner@altetor.example", StaffRole role = StaffRole.Owner)
    {
        Server.State.AddStaff(email, Password, Enum.Parse<global::AlteTor.Contracts.Api.StaffRole>(role.ToString()));
        await Run(Entry.StartAsync());
        Assert.Null(await Run(Entry.SignInAsync(email, Password)));
        Assert.Equal(EntryScreen.TwoFactorCode, Entry.Screen.Value);
        Assert.Null(await Run(Entry.SignInWithCodeAsync(Server.State.TotpCode(email)!)));
        await Until(() => Admin.Active.Value);
        return this;
    }

    /// <summary>A player signed up and verified through the entry flow.</summary>
    public Task PlayerAsync(string email) => _app.SignUpAsync(email);

    /// <summary>A heavy action's confirmation, filled in as the panel asks for it, and sent.</summary>
    public Task<AppError?> Confirm(HeavyAction action, Func<HeavyActionRequest, CancellationToken, Task> send, string? link = "CASE-1")
    {
        var draft = new HeavyActionDraft(action, Admin) { Reason = Reason, Link = link ?? "", TypedTarget = action.Target ?? "" };
        if (draft.NeedsCode) draft.Code = Code;
        return Run(draft.SendAsync(send, default));
    }

    /// <summary>Turns the frame loop until <paramref name="done"/> holds.</summary>
    public Task Until(Func<bool> done) => _app.Until(done);

    public Task<T> Run<T>(Task<T> work) => _app.Run(work);

    public Task Run(Task work) => _app.Run(work);

    public void Dispose()
    {
        foreach (IDisposable desk in new IDisposable[] { Payments, Transparency, Grants, LedgerCheck, Ledger, Home, Status, Roadmap, Announcements, Maintenance, Releases, GameData, Inbox, Staff, Audit, Admin, _app })
            desk.Dispose();
    }
}
