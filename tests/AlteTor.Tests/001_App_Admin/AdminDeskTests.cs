using System.Text;
using AlteTor.Api.Admin;
using AlteTor.Api.Auth;
using AlteTor.App.Admin;
using AlteTor.App.Admin.Inbox;
using AlteTor.Session;
using AlteTor.Session.Staff;
using AlteTor.Stubs.GameServer;
using AlteTor.Core;
using AlteTor.Localization;
using AlteTor.Realtime;
using Dto = AlteTor.Contracts.Api;
using StubAccount = AlteTor.Stubs.GameServer.Account;

namespace AlteTor.Tests.App.Admin;

/// <summary>Each staff desk's job, an owner signed in through the entry flow, against the stand-in backend.</summary>
public sealed class AdminDeskTests : IDisposable
{
    private readonly ManualClock _clock = new();
    private readonly GameServerApp _server;

    public AdminDeskTests() => _server = GameServerApp.Start("http://127.0.0.1:0", _clock);

    public void Dispose() => _server.Dispose();

    [Fact]
    public async Task Staff_enter_with_their_second_factor_and_a_player_is_refused()
    {
        var vault = new MemoryTokenVault();
        using (var app = await new AdminApp(_server, vault).StaffAsync())
            // A sign-in that proved the second factor opens the console unlocked.
            Assert.Equal((StaffRole.Owner, false), (app.Admin.Role.Value, app.Admin.Locked.Value));

        using (var restored = new AdminApp(_server, vault))
        {
            // A restored session opens it locked: entering takes a step-up code.
            restored.Remember("owner@altetor.example");
            await restored.Run(restored.Entry.StartAsync());
            await restored.Until(() => restored.Admin.Active.Value);
            Assert.True(restored.Admin.Locked.Value);
            Assert.Equal("TOTP_CODE_INVALID", (await restored.Run(restored.Admin.UnlockAsync("12345")))?.Code);
            Assert.True(restored.Admin.Locked.Value);
            Assert.Null(await restored.Run(restored.Admin.UnlockAsync(restored.Code)));
            Assert.Equal((false, true), (restored.Admin.Locked.Value, restored.Admin.StepUpOpen));
        }

        using var player = new AdminApp(_server);
        await player.PlayerAsync("pia@example.org");
        player.Reactor.Flush();
        Assert.False(player.Admin.Active.Value);
        Assert.False(player.Admin.May(StaffPermission.AuditRead).Allowed);
        await player.Run(player.Status.ReadAsync());
        Assert.Equal("STAFF_PERMISSION_REQUIRED", player.Status.View.Value.Error?.Code);
    }

    [Fact]
    public async Task Audit_log_pages_back_and_filters()
    {
        using var app = await new AdminApp(_server).StaffAsync();
        for (var saved = 0; saved < AdminAudit.PageSize; saved++)
            Assert.Null(await app.Run(app.Announcements.SaveAsync(AnnouncementDraft.StartingAt(DateTimeOffset.UtcNow))));
        Assert.True(await app.Run(app.Inbox.SaveTemplateAsync(new ReplyTemplate(Guid.NewGuid(),
            new Dictionary<string, string> { ["en"] = "Thanks" }, new Dictionary<string, string> { ["en"] = "Thanks for writing." }))));

        await app.Run(app.Audit.OpenAsync());
        var page = app.Audit.View.Value;
        Assert.Equal((AdminAudit.PageSize, true, true), (page.Entries.Count, page.HasMore, page.Chain?.Intact));
        Assert.Equal("feedback.template.save", page.Entries[0].Action);
        await app.Run(app.Audit.LoadMoreAsync());
        Assert.Equal((AdminAudit.PageSize + 1, false), (app.Audit.View.Value.Entries.Count, app.Audit.View.Value.HasMore));

        var (filter, invalid) = AuditFilterInput.Read(null, "announcement.save", null, "2020-01-01", null, null, TimeSpan.Zero);
        Assert.Null(invalid);
        await app.Run(app.Audit.ApplyAsync(filter!));
        Assert.All(app.Audit.View.Value.Entries, entry => Assert.Equal("announcement.save", entry.Action));
        Assert.Equal((AdminAudit.PageSize, false), (app.Audit.View.Value.Entries.Count, app.Audit.View.Value.HasMore));
    }

    [Fact]
    public async Task Staff_invite_change_a_role_and_deactivate_under_one_step_up()
    {
        using var app = await new AdminApp(_server).StaffAsync();
        await app.Run(app.Staff.OpenAsync());
        var owner = Assert.Single(app.Staff.View.Value.Members);

        // The first heavy action asks for the code; a right one opens the step-up for those after it.
        Assert.True(new HeavyActionDraft(new HeavyAction(), app.Admin).NeedsCode);
        Assert.Null(await app.Confirm(new HeavyAction(), (request, cancel) => app.Staff.InviteAsync("mod@altetor.example", StaffRole.Moderator, "en", request, cancel)));
        var invited = app.Staff.View.Value.Members.Single(member => member.Email == "mod@altetor.example");
        Assert.Equal((StaffRole.Moderator, StaffStatus.Invited), (invited.Role, invited.Status));
        Assert.False(new HeavyActionDraft(new HeavyAction(), app.Admin).NeedsCode);

        Assert.Null(await app.Confirm(new HeavyAction(), (request, cancel) => app.Staff.ChangeRoleAsync(invited.Id, StaffRole.Support, request, cancel)));
        Assert.Null(await app.Confirm(new HeavyAction(), (request, cancel) => app.Staff.DeactivateAsync(invited.Id, request, cancel)));
        var member = app.Staff.View.Value.Members.Single(one => one.Id == invited.Id);
        Assert.Equal((StaffRole.Support, StaffStatus.Deactivated), (member.Role, member.Status));
        Assert.Equal("STAFF_DEACTIVATION_REFUSED", (await app.Confirm(new HeavyAction(), (request, cancel) => app.Staff.DeactivateAsync(owner.Id, request, cancel)))?.Code);
    }

    [Fact]
    public async Task Feedback_inbox_lists_opens_replies_and_triages()
    {
        using var app = await new AdminApp(_server).StaffAsync();
        var item = new FeedbackItem
        {
            AccountId = Guid.NewGuid(), Kind = "problem", Summary = "The furnace stalls", Description = "It stops after an hour.",
            Document = """{"type":"problem","technicalData":{"game":{"version":"0.5.4"}}}""", CreatedAt = DateTimeOffset.UtcNow,
        };
        lock (_server.State.Gate) _server.State.Feedback.Add(item);

        await app.Run(app.Inbox.OpenAsync());
        Assert.Equal("0.5.4", Assert.Single(app.Inbox.View.Value.Lines).GameVersion);
        await app.Run(app.Inbox.SelectAsync(item.Id));
        Assert.Equal("The furnace stalls", app.Inbox.Case.Value.Case?.Feedback.Summary);

        Assert.True(await app.Run(app.Inbox.ReplyAsync("  We found it, thank you.  ")));
        app.Inbox.Edit(app.Inbox.Case.Value.Draft! with { Status = InternalStatus.Fixed });
        Assert.Equal([TriageIssue.NoteRequired], app.Inbox.Case.Value.Draft!.Issues());
        Assert.False(await app.Run(app.Inbox.TriageAsync()));
        app.Inbox.Edit((app.Inbox.Case.Value.Draft! with { Note = "Fixed in 0.5.5." }).WithTags("furnace, Furnace"));
        Assert.True(await app.Run(app.Inbox.TriageAsync()));

        Assert.Equal(InternalStatus.Fixed, app.Inbox.View.Value.Lines[0].Status);
        Assert.Equal(["furnace"], app.Inbox.View.Value.Lines[0].Tags);
        // The player sees the reply and the case resolved.
        Assert.Equal(("resolved", "We found it, thank you."), (item.Status, item.Timeline.Single(entry => (string?)entry["kind"] == "reply")["text"]!.ToString()));
    }

    [Fact]
    public async Task Game_data_bundles_uploaded_are_validated_and_one_is_activated()
    {
        using var app = await new AdminApp(_server).StaffAsync();
        var seed = _server.State.CurrentGameData.Hash;
        var catalog = Encoding.UTF8.GetString(GameStateBytes(seed));
        var good = _server.State.AddBundle(Encoding.UTF8.GetBytes(catalog.Replace("\"id\": \"habitat\"", "\"id\": \"dome\"")));
        var broken = _server.State.AddBundle(Encoding.UTF8.GetBytes(catalog.Replace("\"item\": \"coal\"", "\"item\": \"peat\"")));

        await app.Run(app.GameData.OpenAsync());
        var bundles = app.GameData.View.Value.Bundles.ToDictionary(bundle => bundle.Hash);
        Assert.Equal(GameDataBundleState.Active, bundles[seed].State);
        Assert.Equal((GameDataBundleState.Gated, false), (bundles[broken].State, app.GameData.CanPublish(bundles[broken]).Allowed));
        await app.Run(app.GameData.SelectAsync(good));
        Assert.All(app.GameData.View.Value.Detail!.Rows.Where(row => row.Blocks), row => Assert.Equal(ValidatorState.Passed, row.State));
        Assert.Equal((1, 1), (app.GameData.View.Value.Diff!.Added, app.GameData.View.Value.Diff.Removed));

        Assert.True(app.GameData.CanPublish(bundles[good]).Allowed);
        Assert.Null(await app.Confirm(AdminGameData.PublishAction(good), (request, cancel) => app.GameData.ScheduleAsync(good, 1, request, cancel)));
        Assert.Equal(GameDataBundleState.Scheduled, app.GameData.View.Value.Bundles.Single(bundle => bundle.Hash == good).State);

        _clock.Advance(TimeSpan.FromSeconds(61));
        await app.Run(app.GameData.OpenAsync());
        Assert.Equal(GameDataBundleState.Active, app.GameData.Active?.State);
        Assert.Equal((good, good), (app.GameData.Active?.Hash, _server.State.CurrentGameData.Hash));
    }

    [Fact]
    public async Task Releases_are_registered_with_a_countdown_and_cancelled_while_pending()
    {
        using var app = await new AdminApp(_server).StaffAsync();
        var draft = new ReleaseScheduleDraft { Version = "0.6.0", Notes = "Rolling mills." };
        Assert.Null(await app.Confirm(AdminReleases.RegisterAction, (request, cancel) => app.Releases.RegisterAsync(draft, request, cancel)));
        var release = Assert.Single(app.Releases.View.Value.Releases);
        Assert.Equal((ReleasePhase.Pending, null), (app.Releases.PhaseOf(release), app.Releases.RequiredVersion()));
        Assert.InRange(app.Releases.SecondsLeft(release)!.Value, 250, 300);

        // Irreversible: a fresh code every time, whatever the step-up says.
        Assert.True(new HeavyActionDraft(AdminReleases.CancelAction("0.6.0"), app.Admin).NeedsCode);
        Assert.Null(await app.Confirm(AdminReleases.CancelAction("0.6.0"), (request, cancel) => app.Releases.CancelAsync("0.6.0", request, cancel)));
        Assert.Equal(ReleasePhase.Cancelled, app.Releases.PhaseOf(app.Releases.View.Value.Releases[0]));
    }

    [Fact]
    public async Task A_maintenance_window_is_scheduled_started_and_ended()
    {
        using var app = await new AdminApp(_server).StaffAsync();
        var draft = new MaintenanceScheduleDraft
        {
            MessageEn = "Moving the servers.", MessagePtBr = "Mudando os servidores.", Minutes = "30",
            StartsAt = MaintenanceScheduleDraft.Format(_clock.GetUtcNow().AddHours(1), TimeZoneInfo.Utc),
        };
        Assert.Empty(draft.Problems(_clock.GetUtcNow(), TimeZoneInfo.Utc));
        await app.Run(app.Maintenance.OpenAsync());
        Assert.Null(await app.Confirm(AdminMaintenance.ScheduleAction, (request, cancel) => app.Maintenance.ScheduleAsync(draft, TimeZoneInfo.Utc, request, cancel)));
        var window = app.Maintenance.OpenWindow!;
        Assert.Equal(window.Id.ToString(), _server.State.Maintenance?.Id);

        Assert.Null(await app.Confirm(AdminMaintenance.StartAction, (request, cancel) => app.Maintenance.StartAsync(window.Id, request, cancel)));
        Assert.Equal((MaintenanceWindowState.Started, true), (app.Maintenance.OpenWindow?.State, app.Maintenance.View.Value.Overview!.Clock.Paused));
        Assert.Null(await app.Confirm(AdminMaintenance.WindowedAction, (request, cancel) => app.Maintenance.EndAsync(window.Id, request, cancel)));
        Assert.Equal((null, false), (app.Maintenance.OpenWindow, app.Maintenance.View.Value.Overview!.Clock.Paused));
        Assert.Null(_server.State.Maintenance);
    }

    [Fact]
    public async Task An_announcement_published_reaches_a_signed_in_player_through_realtime()
    {
        using var player = new AdminApp(_server);
        await player.PlayerAsync("rui@example.org");
        var heard = new List<string>();
        player.Online.Realtime.Announcement += announcement => heard.Add(announcement.Text.En);
        await player.Until(() => player.Online.Realtime.Status.Value == RealtimeStatus.Connected);

        using var app = await new AdminApp(_server).StaffAsync();
        var draft = AnnouncementDraft.StartingAt(_clock.GetUtcNow().AddMinutes(-1));
        draft.En = "The exchange opens tonight.";
        Assert.Equal(["pt-BR"], draft.Missing());
        draft.PtBr = "A bolsa abre hoje à noite.";
        Assert.Null(await app.Run(app.Announcements.PublishAsync(draft)));
        Assert.Equal(AnnouncementState.Published, Assert.Single(app.Announcements.View.Value.Announcements).State);

        await player.Until(() => heard.Contains("The exchange opens tonight."));
    }

    [Fact]
    public async Task The_roadmap_is_edited_an_item_at_a_time()
    {
        _server.State.Roadmap = new Dto.RoadmapDto
        {
            Phases = [new() { Id = "p1", Code = "1", Status = Dto.RoadmapPhaseDtoStatus.InProgress, Title = new() { En = "Industry", PtBR = "Indústria" },
                Items = [new() { Id = "i1", Status = Dto.RoadmapItemDtoStatus.Next, Title = new() { En = "Rolling mills", PtBR = "Laminadores" } }] }],
        };
        using var app = await new AdminApp(_server).StaffAsync();
        await app.Run(app.Roadmap.OpenAsync());
        var item = app.Roadmap.View.Value.Document!.Phases[0].Items[0];
        Assert.Null(await app.Run(app.Roadmap.SaveItemAsync(item with { Status = RoadmapStatus.Done })));
        Assert.Equal(RoadmapStatus.Done, app.Roadmap.View.Value.Document!.Phases[0].Items[0].Status);
        Assert.Equal((1, Dto.RoadmapItemDtoStatus.Done), (_server.State.Roadmap.Revision, _server.State.Roadmap.Phases.Single().Items.Single().Status));
        Assert.Contains("\"status\": \"done\"", app.Roadmap.ExportText());
    }

    [Fact]
    public async Task Service_status_shows_the_universe_clock()
    {
        using var app = await new AdminApp(_server).StaffAsync();
        await app.Run(app.Status.ReadAsync());
        Assert.Equal((AdminLoad.Ready, true, false), (app.Status.View.Value.Load, app.Status.View.Value.Status!.Healthy, app.Status.View.Value.Status.Paused));
        _server.State.Pause(Dto.UniversePauseReason.Outage);
        await app.Run(app.Status.ReadAsync());
        Assert.Equal((true, "outage"), (app.Status.View.Value.Status!.Paused, app.Status.View.Value.Status.PauseReason));
    }

    [Fact]
    public async Task Home_page_blocks_count_what_waits()
    {
        using var app = await new AdminApp(_server).StaffAsync();
        lock (_server.State.Gate)
            _server.State.Feedback.Add(new FeedbackItem { Summary = "Slow map", Description = "", Document = "{}", CreatedAt = DateTimeOffset.UtcNow });
        await app.Run(app.Home.ReadAsync());
        var view = app.Home.View.Value;
        Assert.Equal(1, view.In(AdminHomeBlock.Queues).Single(item => item.Kind == AdminHomeItems.NewFeedback).Count);
        Assert.False(view.In(AdminHomeBlock.Alerts).Single(item => item.Kind == AdminHomeItems.AuditChain).Attention);
        Assert.Contains(view.In(AdminHomeBlock.Numbers), item => item.Kind == AdminHomeItems.Online && item.Count >= 1);
    }

    [Fact]
    public async Task The_ledger_shows_a_grant_and_its_check_closes()
    {
        using var app = await new AdminApp(_server).StaffAsync();
        var company = Company();
        await Grant(app, company, GrantDirection.Give, "2.5");

        await app.Run(app.Ledger.ApplyAsync(new LedgerFilter(Company: company)));
        var transaction = Assert.Single(app.Ledger.View.Value.Transactions);
        Assert.Equal(0, transaction.Lines.Sum(line => line.Quanta));
        await app.Run(app.Ledger.OpenTransactionAsync(transaction.Id));
        Assert.Equal("steel", Assert.Single(app.Ledger.View.Value.Opened!.Pairs).Asset);

        await app.Run(app.LedgerCheck.OpenAsync());
        Assert.Equal((LedgerCheckKind.Incremental, false), (app.LedgerCheck.Latest?.Kind, app.LedgerCheck.Alert));
        await app.Run(app.LedgerCheck.RunAsync(new LedgerCheckRequest(Company: company)));
        Assert.Equal((LedgerCheckKind.OnDemand, 1L, true), (app.LedgerCheck.View.Value.LastRun?.Kind, app.LedgerCheck.View.Value.LastRun?.Transactions, app.LedgerCheck.View.Value.LastRun?.Closes));
    }

    [Fact]
    public async Task A_grant_asks_for_confirmation_and_cannot_take_more_than_is_held()
    {
        using var app = await new AdminApp(_server).StaffAsync();
        var company = Company();
        var confirm = new HeavyActionDraft(AdminGrants.GrantAction, app.Admin) { Reason = AdminApp.Reason };
        Assert.Equal([L.Admin.Heavy.LinkMissing, L.Admin.Heavy.CodeMissing], confirm.Problems());

        await Grant(app, company, GrantDirection.Give, "2.5");
        Assert.Equal((0L, 2500L), (app.Grants.View.Value.LastResult?.Before, app.Grants.View.Value.LastResult?.After));
        Assert.Equal("INSUFFICIENT_GOODS", (await Grant(app, company, GrantDirection.Take, "3", expect: false))?.Code);
        await app.Run(app.Grants.ApplyAsync(company));
        Assert.Equal(2500, Assert.Single(app.Grants.View.Value.Grants).Quanta);
    }

    [Fact]
    public async Task The_transparency_summary_is_written_and_published()
    {
        using var app = await new AdminApp(_server).StaffAsync();
        await app.Run(app.Transparency.OpenAsync());
        var month = app.Transparency.View.Value.Current!.Month;
        Assert.True(app.Transparency.Alert);
        Assert.NotEmpty(AdminTransparency.PublishProblems("Quiet month.", null));
        Assert.Null(await app.Confirm(AdminTransparency.PublishAction,
            (request, cancel) => app.Transparency.PublishAsync("Quiet month.", "Mês tranquilo.", request, cancel)));
        Assert.Equal(SummaryStatus.Published, app.Transparency.View.Value.Current!.Status);
        Assert.Equal("Quiet month.", Assert.Single(_server.State.TransparencySummaries, summary => summary.Month == month).Text.En);
    }

    [Fact]
    public async Task Payments_refund_a_charge_and_approve_a_request()
    {
        using var app = await new AdminApp(_server).StaffAsync();
        var buyer = new StubAccount { Email = "bia@example.org" };
        lock (_server.State.Gate) _server.State.Accounts.Add(buyer);
        var refunded = _server.State.Charge(buyer.Id, 30, 1990, "BRL");
        var requested = _server.State.Charge(buyer.Id, 30, 1990, "BRL");
        var request = _server.State.RequestRefund(requested);

        await app.Run(app.Payments.LoadAccountAsync(buyer.Id));
        var charge = app.Payments.View.Value.Account!.Charges.Single(one => one.ChargeId == refunded);
        Assert.Equal((StaffRefundAccess.Within7Days, false), (charge.Refund, AdminPayments.RefundAction(charge).StepUp));
        Assert.Null(await app.Confirm(AdminPayments.RefundAction(charge), (heavy, cancel) => app.Payments.RefundAsync(charge, heavy, cancel)));
        Assert.True(app.Payments.View.Value.Account!.Charges.Single(one => one.ChargeId == refunded).Refunded);

        await app.Run(app.Payments.ShowAsync(PaymentsTab.Queue));
        Assert.Equal(request, Assert.Single(app.Payments.View.Value.Queue).Request.RequestId);
        Assert.Null(await app.Run(app.Payments.ApproveAsync(request)));
        Assert.Empty(app.Payments.View.Value.Queue);
        Assert.Null(_server.State.Premium(buyer.Id).EndsAt);
    }

    private Guid Company()
    {
        var company = new Dto.CompanyDto { Id = Guid.NewGuid(), Name = "Ferro Norte", Ticker = "FNO" };
        lock (_server.State.Gate) _server.State.Companies[Guid.NewGuid()] = company;
        return company.Id;
    }

    private static async Task<AppError?> Grant(AdminApp app, Guid company, GrantDirection direction, string tonnes, bool expect = true)
    {
        var draft = new GrantDraft { Direction = direction, Company = company.ToString(), Container = Container.ToString(), Item = "steel", Quantity = tonnes };
        Assert.True(draft.Ready);
        var error = await app.Confirm(AdminGrants.GrantAction, (request, cancel) => app.Grants.GrantAsync(draft, request, cancel));
        Assert.Equal(expect, error is null);
        return error;
    }

    private static readonly Guid Container = Guid.NewGuid();

    private byte[] GameStateBytes(string hash)
    {
        lock (_server.State.Gate) return Encoding.UTF8.GetBytes(_server.State.GameDataBundles[hash].GetRawText());
    }
}

/// <summary>A clock that stands still unless the test moves it.</summary>
internal sealed class ManualClock : TimeProvider
{
    private DateTimeOffset _now = DateTimeOffset.UtcNow;

    public override DateTimeOffset GetUtcNow() => _now;

    public void Advance(TimeSpan by) => _now += by;
}
