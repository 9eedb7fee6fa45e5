/*
 * Drives each staff desk of the online client against a GameServerApp on a loopback port. The
 * server shares a TestClock that the tests can advance. Every test first makes an owner through
 * StaffAsync: the owner is added on the server, signs in with a password, and enters the TOTP code
 * read from the server's state. The test then calls desk methods through app.Run and asserts on
 * each desk's View. Heavy actions go through Confirm, which fills a HeavyActionDraft and adds a
 * code only when the draft asks for one. The later tests start an operation, interrupt it with a
 * lock, a new filter, a reopen, a tab switch or a reload, and check that the desk settles.
 */
using System.Text;
using AlteTor.Api.Admin;
using AlteTor.Api.Auth;
using AlteTor.Core;
using AlteTor.App.Admin;
using AlteTor.App.Admin.Inbox;
using AlteTor.App.Entry;
using AlteTor.Session.Staff;
using AlteTor.Stubs.GameServer;
using AlteTor.Localization;
using Dto = AlteTor.Contracts.Api;
using StubAccount = AlteTor.Stubs.GameServer.Account;

namespace AlteTor.Tests.App.Admin;

/// <summary>Each staff desk's job, an owner signed in through the entry flow, against the stand-in backend.</summary>
public sealed class AdminDeskTests : IDisposable
{
    /// <summary>
    /// Reason text put on every draft that Confirm builds, and on the grant draft that is checked
    /// for its remaining problems.
    /// </summary>
    private const string Reason = "Asked for in the support case.";
    private readonly TestClock _clock = new();
    private readonly GameServerApp _server;

    /// <summary>
    /// Port 0 lets the system pick a free port; xUnit makes a new instance for each test, so each
    /// test gets its own server and state.
    /// </summary>
    public AdminDeskTests() => _server = GameServerApp.Start("http://127.0.0.1:0", _clock);

    public void Dispose() => _server.Dispose();

    [Fact]
    public async Task Staff_enter_with_their_second_factor_and_a_player_is_refused()
    {
        using var app = await StaffAsync();
        // A sign-in that proved the second factor opens the console unlocked.
        Assert.Equal((StaffRole.Owner, false), (app.Admin.Role.Value, app.Admin.Locked.Value));

        using (var restored = app.Restart())
        {
            // A restored session opens it locked: entering takes a step-up code.
            await restored.Run(restored.Entry.StartAsync());
            // The lock state is only checked once the console has become active after the restore.
            await restored.Until(() => restored.Admin.Active.Value);
            Assert.True(restored.Admin.Locked.Value);
            // A five-digit code is refused as TOTP_CODE_INVALID, and the console stays locked.
            Assert.Equal("TOTP_CODE_INVALID", (await restored.Run(restored.Admin.UnlockAsync("12345")))?.Code);
            Assert.True(restored.Admin.Locked.Value);
            // A current code read from the server unlocks the console with no error, and also
            // opens the step-up.
            Assert.Null(await restored.Run(restored.Admin.UnlockAsync(Code(restored))));
            Assert.Equal((false, true), (restored.Admin.Locked.Value, restored.Admin.StepUpOpen));
        }

        // A separate player account on the same server, used to show that non-staff are kept out.
        using var player = new OnlineApp(_server);
        await player.SignUpAsync("pia@example.org");
        // Flush lets the reactive values settle before Active and May are read.
        player.Reactor.Flush();
        Assert.False(player.Admin.Active.Value);
        Assert.False(player.Admin.May(StaffPermission.AuditRead).Allowed);
        // The server's refusal lands in the status view's Error rather than being thrown.
        await player.Run(player.AdminStatus.ReadAsync());
        Assert.Equal("STAFF_PERMISSION_REQUIRED", player.AdminStatus.View.Value.Error?.Code);
    }

    [Fact]
    public async Task Audit_log_pages_back_and_filters()
    {
        using var app = await StaffAsync();
        // PageSize announcement saves plus one template save give PageSize + 1 audit entries, so
        // the first page is full and HasMore is true.
        for (var saved = 0; saved < AdminAudit.PageSize; saved++)
            Assert.Null(await app.Run(app.AdminAnnouncements.SaveAsync(AnnouncementDraft.StartingAt(DateTimeOffset.UtcNow))));
        Assert.True(await app.Run(app.AdminInbox.SaveTemplateAsync(new ReplyTemplate(Guid.NewGuid(),
            new Dictionary<string, string> { ["en"] = "Thanks" }, new Dictionary<string, string> { ["en"] = "Thanks for writing." }))));

        await app.Run(app.AdminAudit.OpenAsync());
        var page = app.AdminAudit.View.Value;
        Assert.Equal((AdminAudit.PageSize, true, true), (page.Entries.Count, page.HasMore, page.Chain?.Intact));
        // The template save came last and heads the page, so the log lists newest first.
        Assert.Equal("feedback.template.save", page.Entries[0].Action);
        // LoadMore appends the one entry left over; after that there is nothing more to page.
        await app.Run(app.AdminAudit.LoadMoreAsync());
        Assert.Equal((AdminAudit.PageSize + 1, false), (app.AdminAudit.View.Value.Entries.Count, app.AdminAudit.View.Value.HasMore));

        // Filters on the action, from a date well before any entry, with a zero offset; the other
        // criteria are left empty.
        var (filter, invalid) = AuditFilterInput.Read(null, "announcement.save", null, "2020-01-01", null, null, TimeSpan.Zero);
        Assert.Null(invalid);
        await app.Run(app.AdminAudit.ApplyAsync(filter!));
        Assert.All(app.AdminAudit.View.Value.Entries, entry => Assert.Equal("announcement.save", entry.Action));
        // Exactly PageSize announcement saves match, and the view reports no further page.
        Assert.Equal((AdminAudit.PageSize, false), (app.AdminAudit.View.Value.Entries.Count, app.AdminAudit.View.Value.HasMore));
    }

    [Fact]
    public async Task Staff_invite_change_a_role_and_deactivate_under_one_step_up()
    {
        using var app = await StaffAsync();
        await app.Run(app.AdminStaff.OpenAsync());
        // The owner is the only member at the start, and is kept to try deactivating later.
        var owner = Assert.Single(app.AdminStaff.View.Value.Members);

        // The first heavy action asks for the code; a right one opens the step-up for those after it.
        Assert.True(new HeavyActionDraft(new HeavyAction(), app.Admin).NeedsCode);
        // Confirm adds a code here because NeedsCode was true; the invite then appears as an
        // invited Moderator.
        Assert.Null(await Confirm(app, new HeavyAction(), (request, cancel) => app.AdminStaff.InviteAsync("mod@altetor.example", StaffRole.Moderator, "en", request, cancel)));
        var invited = app.AdminStaff.View.Value.Members.Single(member => member.Email == "mod@altetor.example");
        Assert.Equal((StaffRole.Moderator, StaffStatus.Invited), (invited.Role, invited.Status));
        // After one confirmed heavy action with a code, a plain HeavyAction no longer needs a
        // code.
        Assert.False(new HeavyActionDraft(new HeavyAction(), app.Admin).NeedsCode);

        Assert.Null(await Confirm(app, new HeavyAction(), (request, cancel) => app.AdminStaff.ChangeRoleAsync(invited.Id, StaffRole.Support, request, cancel)));
        Assert.Null(await Confirm(app, new HeavyAction(), (request, cancel) => app.AdminStaff.DeactivateAsync(invited.Id, request, cancel)));
        var member = app.AdminStaff.View.Value.Members.Single(one => one.Id == invited.Id);
        Assert.Equal((StaffRole.Support, StaffStatus.Deactivated), (member.Role, member.Status));
        // Deactivating the owner comes back as the STAFF_DEACTIVATION_REFUSED error, which Confirm
        // returns instead of null.
        Assert.Equal("STAFF_DEACTIVATION_REFUSED", (await Confirm(app, new HeavyAction(), (request, cancel) => app.AdminStaff.DeactivateAsync(owner.Id, request, cancel)))?.Code);
    }

    [Fact]
    public async Task Feedback_inbox_lists_opens_replies_and_triages()
    {
        using var app = await StaffAsync();
        // The Document carries technical data; the inbox line takes its game version from
        // technicalData.game.version.
        var item = new FeedbackItem
        {
            AccountId = Guid.NewGuid(), Kind = "problem", Summary = "The furnace stalls", Description = "It stops after an hour.",
            Document = """{"type":"problem","technicalData":{"game":{"version":"0.5.4"}}}""", CreatedAt = DateTimeOffset.UtcNow,
        };
        lock (_server.State.Gate) _server.State.Feedback.Add(item);

        await app.Run(app.AdminInbox.OpenAsync());
        Assert.Equal("0.5.4", Assert.Single(app.AdminInbox.View.Value.Lines).GameVersion);
        await app.Run(app.AdminInbox.SelectAsync(item.Id));
        Assert.Equal("The furnace stalls", app.AdminInbox.Case.Value.Case?.Feedback.Summary);

        // The reply is padded with spaces; the last assertion checks that it was stored trimmed.
        Assert.True(await app.Run(app.AdminInbox.ReplyAsync("  We found it, thank you.  ")));
        app.AdminInbox.Edit(app.AdminInbox.Case.Value.Draft! with { Status = InternalStatus.Fixed });
        // Setting Fixed without a note yields NoteRequired, so the triage below is refused and
        // returns false.
        Assert.Equal([TriageIssue.NoteRequired], app.AdminInbox.Case.Value.Draft!.Issues());
        Assert.False(await app.Run(app.AdminInbox.TriageAsync()));
        // The tags "furnace, Furnace" collapse to a single "furnace", as the tags assertion
        // further down shows.
        app.AdminInbox.Edit((app.AdminInbox.Case.Value.Draft! with { Note = "Fixed in 0.5.5." }).WithTags("furnace, Furnace"));
        Assert.True(await app.Run(app.AdminInbox.TriageAsync()));

        Assert.Equal(InternalStatus.Fixed, app.AdminInbox.View.Value.Lines[0].Status);
        Assert.Equal(["furnace"], app.AdminInbox.View.Value.Lines[0].Tags);
        // The case shows the reply as sent, trimmed.
        Assert.Equal("We found it, thank you.", app.AdminInbox.Case.Value.Case!.Feedback.Timeline.Single(entry => entry.Kind == "reply").Text);
    }

    [Fact]
    public async Task A_triaged_row_keeps_its_status_after_load_more()
    {
        using var app = await StaffAsync();
        // 26 items, all created at almost the same moment; after LoadMore the test expects to see
        // all 26.
        var items = Enumerable.Range(0, 26).Select(at => new FeedbackItem
        {
            Summary = $"Case {at}", Description = "", Document = "{}", CreatedAt = DateTimeOffset.UtcNow,
        }).ToList();
        lock (_server.State.Gate) _server.State.Feedback.AddRange(items);
        await app.Run(app.AdminInbox.OpenAsync());
        // The last item added is the row the test later expects at the top of the list.
        await app.Run(app.AdminInbox.SelectAsync(items[^1].Id));
        app.AdminInbox.Edit(app.AdminInbox.Case.Value.Draft! with { Status = InternalStatus.Fixed, Note = "Fixed in 0.5.5." });
        Assert.True(await app.Run(app.AdminInbox.TriageAsync()));

        // Loading more must keep the row's triaged status rather than bring back the untriaged
        // one.
        await app.Run(app.AdminInbox.LoadMoreAsync());
        Assert.Equal(26, app.AdminInbox.View.Value.Lines.Count);
        Assert.Equal(InternalStatus.Fixed, app.AdminInbox.View.Value.Lines[0].Status);
    }

    [Fact]
    public async Task A_game_data_bundle_is_scheduled_and_becomes_the_active_one()
    {
        using var app = await StaffAsync();
        string catalog;
        // The current bundle's raw JSON is read under the gate.
        lock (_server.State.Gate) catalog = _server.State.GameDataBundles[_server.State.CurrentGameData.Hash].GetRawText();
        // Renaming the "habitat" id to "dome" makes the bytes differ from the current bundle;
        // AddBundle returns the new bundle's hash, used as `next`.
        var next = _server.State.AddBundle(Encoding.UTF8.GetBytes(catalog.Replace("\"id\": \"habitat\"", "\"id\": \"dome\"")));
        // Scheduling counts on the universe clock the connection brings.
        await app.Until(() => app.UniverseClock.IsKnown);

        await app.Run(app.AdminGameData.OpenAsync());
        await app.Run(app.AdminGameData.SelectAsync(next));
        Assert.NotNull(app.AdminGameData.View.Value.Detail);
        Assert.True(app.AdminGameData.CanPublish(app.AdminGameData.View.Value.Bundles.Single(bundle => bundle.Hash == next)).Allowed);
        // The publish action for this hash is confirmed with the step-up flow, and the bundle then
        // shows as Scheduled.
        Assert.Null(await Confirm(app, AdminGameData.PublishAction(next), (request, cancel) => app.AdminGameData.ScheduleAsync(next, 1, request, cancel)));
        Assert.Equal(GameDataBundleState.Scheduled, app.AdminGameData.View.Value.Bundles.Single(bundle => bundle.Hash == next).State);

        // Two minutes on the shared clock is enough for the scheduled bundle to be the active one
        // when the desk is reopened.
        _clock.Advance(TimeSpan.FromMinutes(2));
        await app.Run(app.AdminGameData.OpenAsync());
        Assert.Equal((next, GameDataBundleState.Active), (app.AdminGameData.Active?.Hash, app.AdminGameData.Active?.State));
    }

    [Fact]
    public async Task Releases_are_registered_with_a_countdown_and_cancelled_while_pending()
    {
        using var app = await StaffAsync();
        // The draft sets only a version and notes; everything else is left at its defaults.
        var draft = new ReleaseScheduleDraft { Version = "0.6.0", Notes = "Rolling mills." };
        Assert.Null(await Confirm(app, AdminReleases.RegisterAction, (request, cancel) => app.AdminReleases.RegisterAsync(draft, request, cancel)));
        var release = Assert.Single(app.AdminReleases.View.Value.Releases);
        // A freshly registered release is Pending, and sets no required version yet.
        Assert.Equal((ReleasePhase.Pending, null), (app.AdminReleases.PhaseOf(release), app.AdminReleases.RequiredVersion()));
        // The countdown reads between 250 and 300 seconds, so the release lies about five minutes
        // ahead.
        Assert.InRange(app.AdminReleases.SecondsLeft(release)!.Value, 250, 300);

        // Irreversible: a fresh code every time, whatever the step-up says.
        Assert.True(new HeavyActionDraft(AdminReleases.CancelAction("0.6.0"), app.Admin).NeedsCode);
        // Confirm fills in a fresh code because NeedsCode was true just above.
        Assert.Null(await Confirm(app, AdminReleases.CancelAction("0.6.0"), (request, cancel) => app.AdminReleases.CancelAsync("0.6.0", request, cancel)));
        Assert.Equal(ReleasePhase.Cancelled, app.AdminReleases.PhaseOf(app.AdminReleases.View.Value.Releases[0]));
    }

    [Fact]
    public async Task A_maintenance_window_is_scheduled_started_and_ended()
    {
        using var app = await StaffAsync();
        // Minutes is given as text, and StartsAt is formatted in UTC one hour after the test
        // clock's present.
        var draft = new MaintenanceScheduleDraft
        {
            MessageEn = "Moving the servers.", MessagePtBr = "Mudando os servidores.", Minutes = "30",
            StartsAt = MaintenanceScheduleDraft.Format(_clock.GetUtcNow().AddHours(1), TimeZoneInfo.Utc),
        };
        // A complete draft an hour ahead has no problems.
        Assert.Empty(draft.Problems(_clock.GetUtcNow(), TimeZoneInfo.Utc));
        await app.Run(app.AdminMaintenance.OpenAsync());
        Assert.Null(await Confirm(app, AdminMaintenance.ScheduleAction, (request, cancel) => app.AdminMaintenance.ScheduleAsync(draft, TimeZoneInfo.Utc, request, cancel)));
        var window = app.AdminMaintenance.OpenWindow!;
        // The window id the desk holds matches the id of the server's maintenance record.
        Assert.Equal(window.Id.ToString(), _server.State.Maintenance?.Id);

        Assert.Null(await Confirm(app, AdminMaintenance.StartAction, (request, cancel) => app.AdminMaintenance.StartAsync(window.Id, request, cancel)));
        // Starting the window pauses the universe clock shown in the desk's overview.
        Assert.Equal((MaintenanceWindowState.Started, true), (app.AdminMaintenance.OpenWindow?.State, app.AdminMaintenance.View.Value.Overview!.Clock.Paused));
        // Ending the window clears the open window, resumes the clock and removes the server's
        // maintenance record.
        Assert.Null(await Confirm(app, AdminMaintenance.WindowedAction, (request, cancel) => app.AdminMaintenance.EndAsync(window.Id, request, cancel)));
        Assert.Equal((null, false), (app.AdminMaintenance.OpenWindow, app.AdminMaintenance.View.Value.Overview!.Clock.Paused));
        Assert.Null(_server.State.Maintenance);
    }

    [Fact]
    public async Task An_announcement_is_written_in_both_languages_and_published()
    {
        using var app = await StaffAsync();
        // A start time already in the past, so that publishing takes effect at once.
        var draft = AnnouncementDraft.StartingAt(_clock.GetUtcNow().AddMinutes(-1));
        draft.En = "The exchange opens tonight.";
        // With only English filled in, Missing names pt-BR.
        Assert.Equal(["pt-BR"], draft.Missing());
        draft.PtBr = "A bolsa abre hoje à noite.";
        Assert.Null(await app.Run(app.AdminAnnouncements.PublishAsync(draft)));
        Assert.Equal(AnnouncementState.Published, Assert.Single(app.AdminAnnouncements.View.Value.Announcements).State);
    }

    [Fact]
    public async Task The_roadmap_is_edited_an_item_at_a_time()
    {
        // The roadmap is seeded before sign-in, so the desk reads this phase and item when it
        // opens.
        _server.State.Roadmap = new Dto.RoadmapDto
        {
            Phases = [new() { Id = "p1", Code = "1", Status = Dto.RoadmapPhaseDtoStatus.InProgress, Title = new() { En = "Industry", PtBR = "Indústria" },
                Items = [new() { Id = "i1", Status = Dto.RoadmapItemDtoStatus.Next, Title = new() { En = "Rolling mills", PtBR = "Laminadores" } }] }],
        };
        using var app = await StaffAsync();
        await app.Run(app.AdminRoadmap.OpenAsync());
        var item = app.AdminRoadmap.View.Value.Document!.Phases[0].Items[0];
        // The item is saved as a record copy with only its status changed.
        Assert.Null(await app.Run(app.AdminRoadmap.SaveItemAsync(item with { Status = RoadmapStatus.Done })));
        Assert.Equal(RoadmapStatus.Done, app.AdminRoadmap.View.Value.Document!.Phases[0].Items[0].Status);
        // One save raises the server's revision to 1 and stores the item's status as Done.
        Assert.Equal((1, Dto.RoadmapItemDtoStatus.Done), (_server.State.Roadmap.Revision, _server.State.Roadmap.Phases.Single().Items.Single().Status));
        // The exported JSON carries the new status in its lower-case wire form.
        Assert.Contains("\"status\": \"done\"", app.AdminRoadmap.ExportText());
    }

    [Fact]
    public async Task Service_status_shows_the_universe_clock()
    {
        using var app = await StaffAsync();
        await app.Run(app.AdminStatus.ReadAsync());
        // Before any pause, the status reads ready, healthy and not paused.
        Assert.Equal((AdminLoad.Ready, true, false), (app.AdminStatus.View.Value.Load, app.AdminStatus.View.Value.Status!.Healthy, app.AdminStatus.View.Value.Status.Paused));
        // Pausing on the server shows up on the next read, with the reason in lower case.
        _server.State.Pause(Dto.UniversePauseReason.Outage);
        await app.Run(app.AdminStatus.ReadAsync());
        Assert.Equal((true, "outage"), (app.AdminStatus.View.Value.Status!.Paused, app.AdminStatus.View.Value.Status.PauseReason));
    }

    [Fact]
    public async Task Home_page_blocks_count_what_waits()
    {
        using var app = await StaffAsync();
        lock (_server.State.Gate)
            _server.State.Feedback.Add(new FeedbackItem { Summary = "Slow map", Description = "", Document = "{}", CreatedAt = DateTimeOffset.UtcNow });
        await app.Run(app.AdminHome.ReadAsync());
        var view = app.AdminHome.View.Value;
        Assert.Equal(1, view.In(AdminHomeBlock.Queues).Single(item => item.Kind == AdminHomeItems.NewFeedback).Count);
        // The audit chain alert is not raised, since no entry has been tampered with.
        Assert.False(view.In(AdminHomeBlock.Alerts).Single(item => item.Kind == AdminHomeItems.AuditChain).Attention);
        // The signed-in staff app itself counts as online, hence at least 1.
        Assert.Contains(view.In(AdminHomeBlock.Numbers), item => item.Kind == AdminHomeItems.Online && item.Count >= 1);
    }

    [Fact]
    public async Task The_ledger_shows_a_grant_and_a_check_runs_on_it()
    {
        using var app = await StaffAsync();
        var company = Company();
        // Gives 2.5 tonnes of steel to the new company through the heavy-action flow.
        await Grant(app, company, GrantDirection.Give, "2.5");

        // Filtering on the company finds exactly the one grant transaction.
        await app.Run(app.AdminLedger.ApplyAsync(new LedgerFilter(Company: company)));
        var transaction = Assert.Single(app.AdminLedger.View.Value.Transactions);
        await app.Run(app.AdminLedger.OpenTransactionAsync(transaction.Id));
        Assert.Equal(transaction.Id, app.AdminLedger.View.Value.Opened!.Transaction.Id);

        // A check run on request is recorded with the OnDemand kind.
        await app.Run(app.AdminLedgerCheck.RunAsync(new LedgerCheckRequest(Company: company)));
        Assert.Equal(LedgerCheckKind.OnDemand, app.AdminLedgerCheck.View.Value.LastRun?.Kind);
    }

    [Fact]
    public async Task A_grant_asks_for_confirmation_and_cannot_take_more_than_is_held()
    {
        using var app = await StaffAsync();
        var company = Company();
        var confirm = new HeavyActionDraft(AdminGrants.GrantAction, app.Admin) { Reason = Reason };
        // With a reason but no link and no code, the draft lists those two problems in this order.
        Assert.Equal([L.Admin.Heavy.LinkMissing, L.Admin.Heavy.CodeMissing], confirm.Problems());

        await Grant(app, company, GrantDirection.Give, "2.5");
        // 2.5 tonnes become 2500 quanta, so one tonne is 1000 quanta: the balance goes from 0 to
        // 2500.
        Assert.Equal((0L, 2500L), (app.AdminGrants.View.Value.LastResult?.Before, app.AdminGrants.View.Value.LastResult?.After));
        // Taking 3 tonnes (3000 quanta) from the 2500 held is refused as INSUFFICIENT_GOODS.
        Assert.Equal("INSUFFICIENT_GOODS", (await Grant(app, company, GrantDirection.Take, "3", expect: false))?.Code);
        // The grants list shows only the give; the refused take left no grant.
        await app.Run(app.AdminGrants.ApplyAsync(company));
        Assert.Equal(2500, Assert.Single(app.AdminGrants.View.Value.Grants).Quanta);
    }

    [Fact]
    public async Task The_transparency_summary_is_written_and_published()
    {
        using var app = await StaffAsync();
        await app.Run(app.AdminTransparency.OpenAsync());
        var month = app.AdminTransparency.View.Value.Current!.Month;
        // The alert is already raised when the desk opens on the current month.
        Assert.True(app.AdminTransparency.Alert);
        // A summary with no pt-BR text has problems and may not be published.
        Assert.NotEmpty(AdminTransparency.PublishProblems("Quiet month.", null));
        Assert.Null(await Confirm(app, AdminTransparency.PublishAction,
            (request, cancel) => app.AdminTransparency.PublishAsync("Quiet month.", "Mês tranquilo.", request, cancel)));
        Assert.Equal(SummaryStatus.Published, app.AdminTransparency.View.Value.Current!.Status);
        // The server stores the English text under the same month the desk showed.
        Assert.Equal("Quiet month.", Assert.Single(_server.State.TransparencySummaries, summary => summary.Month == month).Text.En);
    }

    [Fact]
    public async Task Payments_refund_a_charge_and_approve_a_request()
    {
        using var app = await StaffAsync();
        var buyer = new StubAccount { Email = "bia@example.org" };
        lock (_server.State.Gate) _server.State.Accounts.Add(buyer);
        // Two equal charges: the first is refunded directly, and the second gets a refund request.
        var refunded = _server.State.Charge(buyer.Id, 30, 1990, "BRL");
        var requested = _server.State.Charge(buyer.Id, 30, 1990, "BRL");
        var request = _server.State.RequestRefund(requested);

        await app.Run(app.AdminPayments.LoadAccountAsync(buyer.Id));
        var charge = app.AdminPayments.View.Value.Account!.Charges.Single(one => one.ChargeId == refunded);
        // A charge within seven days is refundable, and its refund action needs no step-up code.
        Assert.Equal((StaffRefundAccess.Within7Days, false), (charge.Refund, AdminPayments.RefundAction(charge).StepUp));
        Assert.Null(await Confirm(app, AdminPayments.RefundAction(charge), (heavy, cancel) => app.AdminPayments.RefundAsync(charge, heavy, cancel)));
        Assert.True(app.AdminPayments.View.Value.Account!.Charges.Single(one => one.ChargeId == refunded).Refunded);

        // The queue tab lists the pending request; approving it empties the queue.
        await app.Run(app.AdminPayments.ShowAsync(PaymentsTab.Queue));
        Assert.Equal(request, Assert.Single(app.AdminPayments.View.Value.Queue).Request.RequestId);
        Assert.Null(await app.Run(app.AdminPayments.ApproveAsync(request)));
        Assert.Empty(app.AdminPayments.View.Value.Queue);
    }

    /// <summary>An owner made on the server, signed in through the entry flow with their second factor: the console opens.</summary>
    private async Task<OnlineApp> StaffAsync()
    {
        const string email = "owner@altetor.example";
        // The owner is created on the server with the shared test password.
        _server.State.AddStaff(email, OnlineApp.Password, Dto.StaffRole.Owner);
        var app = new OnlineApp(_server);
        await app.Run(app.Entry.StartAsync());
        Assert.Null(await app.Run(app.Entry.SignInAsync(email, OnlineApp.Password)));
        // The password alone stops at the two-factor screen.
        Assert.Equal(EntryScreen.TwoFactorCode, app.Entry.Screen.Value);
        // The code comes straight from the server's state for this email.
        Assert.Null(await app.Run(app.Entry.SignInWithCodeAsync(_server.State.TotpCode(email)!)));
        await app.Until(() => app.Admin.Active.Value);
        return app;
    }

    /// <summary>The code the account's authenticator shows now.</summary>
    private string Code(OnlineApp app) => _server.State.TotpCode(app.Email!)!;

    /// <summary>A heavy action's confirmation, filled in as the panel asks for it, and sent.</summary>
    private Task<AppError?> Confirm(OnlineApp app, HeavyAction action, Func<HeavyActionRequest, CancellationToken, Task> send)
    {
        // TypedTarget echoes the action's target, or is empty when there is none; the link is a
        // fixed case reference.
        var draft = new HeavyActionDraft(action, app.Admin) { Reason = Reason, Link = "CASE-1", TypedTarget = action.Target ?? "" };
        // A code is added only when the draft asks for one, so the step-up rules are tested rather
        // than bypassed.
        if (draft.NeedsCode) draft.Code = Code(app);
        return app.Run(draft.SendAsync(send, default));
    }

    private Guid Company()
    {
        var company = new Dto.CompanyDto { Id = Guid.NewGuid(), Name = "Ferro Norte", Ticker = "FNO" };
        lock (_server.State.Gate) _server.State.Companies[Guid.NewGuid()] = company;
        return company.Id;
    }

    private async Task<AppError?> Grant(OnlineApp app, Guid company, GrantDirection direction, string tonnes, bool expect = true)
    {
        // Every grant uses the same Container and steel, so a give and a later take act on the
        // same holding.
        var draft = new GrantDraft { Direction = direction, Company = company.ToString(), Container = Container.ToString(), Item = "steel", Quantity = tonnes };
        Assert.True(draft.Ready);
        var error = await Confirm(app, AdminGrants.GrantAction, (request, cancel) => app.AdminGrants.GrantAsync(draft, request, cancel));
        // expect states whether the grant should succeed.
        Assert.Equal(expect, error is null);
        return error;
    }

    /// <summary>
    /// One container for every grant made in this class.
    /// </summary>
    private static readonly Guid Container = Guid.NewGuid();

    [Fact]
    public async Task A_lock_while_a_bundle_is_scheduled_leaves_the_desk_cleared()
    {
        using var app = await StaffAsync();
        string catalog;
        lock (_server.State.Gate) catalog = _server.State.GameDataBundles[_server.State.CurrentGameData.Hash].GetRawText();
        var next = _server.State.AddBundle(Encoding.UTF8.GetBytes(catalog.Replace("\"id\": \"habitat\"", "\"id\": \"dome\"")));
        await app.Until(() => app.UniverseClock.IsKnown);
        await app.Run(app.AdminGameData.OpenAsync());

        Assert.Null(await Confirm(app, AdminGameData.PublishAction(next), (request, cancel) =>
        {
            // Scheduling is started, and the console is locked before the request finishes.
            var scheduled = app.AdminGameData.ScheduleAsync(next, 1, request, cancel);
            app.Admin.Lock();
            return scheduled;
        }));
        // The lock empties the game data desk even with the schedule in flight.
        Assert.Empty(app.AdminGameData.View.Value.Bundles);
    }

    [Fact]
    public async Task A_new_filter_during_an_export_lets_the_next_export_run()
    {
        using var app = await StaffAsync();
        var company = Company();
        await app.Run(app.AdminLedger.ApplyAsync(new LedgerFilter(Company: company)));
        // The export is started but not awaited, so the filter change arrives while it runs.
        var export = app.AdminLedger.ExportAsync();
        await app.Run(app.AdminLedger.ApplyAsync(new LedgerFilter(Company: company, Asset: "steel")));
        // The export still ends with no error, and the desk does not stay in its exporting state.
        Assert.Null(await app.Run(export));
        Assert.False(app.AdminLedger.View.Value.Exporting);
    }

    [Fact]
    public async Task A_reopen_during_a_check_lets_the_next_check_run()
    {
        using var app = await StaffAsync();
        var company = Company();
        // The check is started but not awaited; the desk is reopened while it runs, and a second
        // run must still go through.
        var run = app.AdminLedgerCheck.RunAsync(new LedgerCheckRequest(Company: company));
        await app.Run(app.AdminLedgerCheck.OpenAsync());
        await app.Run(run);
        await app.Run(app.AdminLedgerCheck.RunAsync(new LedgerCheckRequest(Company: company)));
        Assert.Equal(LedgerCheckKind.OnDemand, app.AdminLedgerCheck.View.Value.LastRun?.Kind);
    }

    [Fact]
    public async Task Payments_switching_tab_during_an_approval_settles_both()
    {
        using var app = await StaffAsync();
        var buyer = new StubAccount { Email = "bia@example.org" };
        lock (_server.State.Gate) _server.State.Accounts.Add(buyer);
        var request = _server.State.RequestRefund(_server.State.Charge(buyer.Id, 30, 1990, "BRL"));
        await app.Run(app.AdminPayments.ShowAsync(PaymentsTab.Queue));

        // The approval is started but not awaited, and the tab is switched while it runs.
        var approving = app.AdminPayments.ApproveAsync(request);
        await app.Run(app.AdminPayments.ShowAsync(PaymentsTab.Account));
        Assert.Equal(AdminLoad.Ready, app.AdminPayments.View.Value.Load);
        Assert.Null(await app.Run(approving));
        // Both finish: the view is Ready and nothing is left marked busy.
        Assert.Null(app.AdminPayments.View.Value.Busy);
    }

    [Fact]
    public async Task Feedback_case_reloaded_while_a_reply_is_sent_stays_open()
    {
        using var app = await StaffAsync();
        var item = new FeedbackItem { Summary = "Slow map", Description = "", Document = "{}", CreatedAt = DateTimeOffset.UtcNow };
        lock (_server.State.Gate) _server.State.Feedback.Add(item);
        await app.Run(app.AdminInbox.SelectAsync(item.Id));

        // The frame turns only until the server holds the reply, so its answer is not taken in yet;
        // then the case is read again, with the network gone.
        var replying = app.AdminInbox.ReplyAsync("We are looking into it.");
        // At most 1000 turns of 5 ms, roughly five seconds, waiting for the reply to reach the
        // server's timeline.
        for (var turns = 0; turns < 1000 && item.Timeline.Count == 0; turns++)
        {
            // RunPending turns the app's main frame so the reply request can go out.
            app.Main.RunPending();
            await Task.Delay(5);
        }
        // With the network down, the reload started next cannot read the case yet.
        app.Network.Down = true;
        var reloading = app.AdminInbox.ReloadAsync();
        // The reply call reports false, although the server already holds the reply.
        Assert.False(await app.Run(replying));
        app.Network.Down = false;
        await app.Run(reloading);
        // A second reload with the network back reads the reply from the server, and the case is
        // still open.
        await app.Run(app.AdminInbox.ReloadAsync());
        Assert.Equal("We are looking into it.", app.AdminInbox.Case.Value.Case!.Feedback.Timeline.Single(entry => entry.Kind == "reply").Text);
    }
}
