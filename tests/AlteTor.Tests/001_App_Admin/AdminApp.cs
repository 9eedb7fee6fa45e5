using System.Security.Cryptography;
using AlteTor.Api.Admin;
using AlteTor.Api.Auth;
using AlteTor.Api.Updates;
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
using AlteTor.Update;
using AlteTor.UpdateKit;

namespace AlteTor.Tests.App.Admin;

/// <summary>
/// The client's staff console as AppHost composes it — the online stack, the entry flow, the admin mode
/// and every desk over the gateways of 012 — against the stand-in backend on loopback. The main thread and
/// the reactor are pumped by the test, as the frame loop pumps them in the game.
/// </summary>
internal sealed class AdminApp : IDisposable, IRememberedEmail
{
    public const string Password = "correct horse battery";
    public const string Reason = "Asked for in the support case.";

    private readonly string _root = Directory.CreateTempSubdirectory("appadmin-").FullName;

    public AdminApp(GameServerApp server, ITokenVault? vault = null)
    {
        Server = server;
        Log = new ClientLog(TimeProvider.System, []);
        Reactor = new Reactor(error => throw error);
        var serverClock = new ServerClock(TimeProvider.System);
        var channel = AppIdentity.UpdateChannelOf(BuildChannel.Production);
        var launch = new GameArguments(_root, channel.Name, Path.Combine(_root, "AlteTor"), 1,
            UpdateKey: Convert.ToBase64String([(byte)'E', (byte)'d', .. RandomNumberGenerator.GetBytes(40)]));
        Online = new OnlineServices(new OnlineServicesOptions(
            server.Url, "0.5.4", vault ?? new MemoryTokenVault(), (api, caller) => new PackageUpdater(new PackageUpdaterOptions(
                api, new HttpGameUpdateFeed(api, caller), channel, UpdatePlatform.Current, "0.5.4",
                handOver: new ProcessHandOver(() => { }), clock: TimeProvider.System, log: Log, installedBy: launch)),
            Reactor, Main, TimeProvider.System, Log, Random.Shared.NextDouble)
        {
            ServerClock = serverClock,
            UniverseClock = new UniverseClock(serverClock),
        });
        Entry = new EntryFlow(new EntryFlowOptions(Online.Startup, Online.Session, Online.Auth, this, () => "en", Reactor, Main, TimeProvider.System, Log)
        {
            TwoFactor = Online.TwoFactor,
        });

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

    public GameServerApp Server { get; }
    public ManualMainThread Main { get; } = new();
    public Reactor Reactor { get; }
    public ClientLog Log { get; }
    public OnlineServices Online { get; }
    public EntryFlow Entry { get; }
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

    public string Email { get; private set; } = "";

    public void Remember(string email) => Email = email;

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
    public async Task PlayerAsync(string email)
    {
        await Run(Entry.StartAsync());
        Assert.Null(await Run(Entry.RegisterAsync(email, Password, "")));
        Assert.Null(await Run(Entry.VerifyAsync(Server.State.LastCode(email, "verification")!)));
        Assert.True(Online.Session.IsSignedIn.Value);
    }

    /// <summary>A heavy action's confirmation, filled in as the panel asks for it, and sent.</summary>
    public Task<AppError?> Confirm(HeavyAction action, Func<HeavyActionRequest, CancellationToken, Task> send, string? link = "CASE-1")
    {
        var draft = new HeavyActionDraft(action, Admin) { Reason = Reason, Link = link ?? "", TypedTarget = action.Target ?? "" };
        if (draft.NeedsCode) draft.Code = Code;
        return Run(draft.SendAsync(send, default));
    }

    /// <summary>Turns the frame loop until <paramref name="done"/> holds.</summary>
    public async Task Until(Func<bool> done)
    {
        for (var waited = 0; waited < 4000; waited++)
        {
            Main.RunPending();
            Reactor.Flush();
            if (done()) return;
            await Task.Delay(5);
        }
        Assert.Fail("The client never got there.");
    }

    public async Task<T> Run<T>(Task<T> work)
    {
        await Until(() => work.IsCompleted);
        return await work;
    }

    public async Task Run(Task work)
    {
        await Until(() => work.IsCompleted);
        await work;
    }

    public void Dispose()
    {
        foreach (IDisposable desk in new IDisposable[] { Payments, Transparency, Grants, LedgerCheck, Ledger, Home, Status, Roadmap, Announcements, Maintenance, Releases, GameData, Inbox, Staff, Audit, Admin, Entry, Online })
            desk.Dispose();
        Log.Dispose();
        Directory.Delete(_root, recursive: true);
    }
}
