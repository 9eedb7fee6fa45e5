using System.Text.Json;
using AlteTor.Api;
using AlteTor.Api.Clock;
using AlteTor.Api.Companies;
using AlteTor.Api.GameData;
using AlteTor.Api.Planner;
using AlteTor.Api.Premium;
using AlteTor.Api.Reports;
using AlteTor.Api.Site;
using AlteTor.Api.Transparency;
using AlteTor.Api.Updates;
using AlteTor.Contracts.Api;
using AlteTor.Core.Names;
using Xunit;

namespace AlteTor.Tests.Api;

public sealed class GameJobsTests
{
    [Fact]
    public async Task Found_a_company_once_per_key_and_a_refused_name_comes_back_with_its_field()
    {
        using var online = new OnlineStack();
        await online.SignedUpAsync("fe@example.org");
        var companies = new HttpCompanyGateway(online.Api, online.Caller);
        Assert.Null(await companies.MineAsync(CancellationToken.None));

        var key = Guid.NewGuid();
        var founded = await companies.FoundAsync(new CompanyRequest("Acme Metals", "acme", "Ada Lovelace"), key, CancellationToken.None);
        Assert.Equal("ACME", founded.Company!.Ticker);
        var again = await companies.FoundAsync(new CompanyRequest("Acme Metals", "ACME", "Ada Lovelace"), key, CancellationToken.None);
        Assert.Equal(founded.Company.Id, again.Company!.Id);
        Assert.Equal(founded.Company.Id, (await companies.MineAsync(CancellationToken.None))!.Id);

        await online.SignedUpAsync("gu@example.org");
        var refused = await companies.FoundAsync(new CompanyRequest("Admin Works", "WRK", "Gus"), Guid.NewGuid(), CancellationToken.None);
        Assert.Null(refused.Company);
        Assert.Equal("COMPANY_NAME_INVALID", refused.Refusal!.Error.Code);
        Assert.Equal([NameIssue.ReservedWord], refused.Refusal.Issues(CompanyField.Name));
        Assert.Empty(refused.Refusal.Issues(CompanyField.Ticker));
    }

    [Fact]
    public async Task Game_data_planner_premium_clock_announcements_roadmap_transparency_report_and_update_feed()
    {
        using var online = new OnlineStack();
        await online.SignedUpAsync("hu@example.org");
        var anonymous = online.Api.Anonymous;
        var state = online.Server.State;

        var gameData = new HttpGameDataGateway(anonymous, online.Caller);
        Assert.Equal(2, (await gameData.BranchesAsync(CancellationToken.None)).Count);
        var current = await gameData.CurrentAsync(CancellationToken.None);
        Assert.Equal(GameDataSource.Seed, current.Source);
        using (var catalog = JsonDocument.Parse(await gameData.BundleAsync(current.Hash, CancellationToken.None)))
            Assert.True(catalog.RootElement.TryGetProperty("recipes", out _));

        var planner = new HttpPlannerGateway(anonymous, online.Caller);
        var plan = (await planner.PlanAsync(new PlanRequest("beam", 8, PlanPeriod.Hour, null, null), CancellationToken.None)).Plan!;
        Assert.Equal(["steel"], plan.Root.Inputs.Select(input => input.Item));
        Assert.Equal(4, plan.Totals.Raw.Single(raw => raw.Item == "ore").Quantity);
        Assert.Equal(PlanRefusalKind.NotFound, (await planner.PlanAsync(new PlanRequest("gold", 1, PlanPeriod.Hour, null, null), CancellationToken.None)).Refusal!.Kind);
        Assert.Equal(PlanRefusalKind.Invalid, (await planner.PlanAsync(new PlanRequest("beam", 0, PlanPeriod.Hour, null, null), CancellationToken.None)).Refusal!.Kind);

        var premium = new HttpPremiumGateway(online.Api, online.Caller);
        Assert.Equal(PremiumPlan.Free, (await premium.GetAsync(CancellationToken.None)).Plan);

        state.Pause(UniversePauseReason.Maintenance);
        var clock = await new HttpUniverseClockGateway(anonymous, online.Caller).ReadAsync(CancellationToken.None);
        Assert.True(clock.Paused);
        Assert.Equal("maintenance", clock.Reason);

        var site = new HttpPublicContentGateway(anonymous, online.Caller);
        state.Announcements.Add(new AnnouncementDto
        {
            Id = Guid.NewGuid(), Form = AnnouncementDtoForm.Banner, StartsAt = DateTimeOffset.UtcNow.AddMinutes(-1),
            Text = new LocalizedTextDto { En = "Hello", PtBR = "Olá" },
        });
        Assert.Equal("Olá", (await site.AnnouncementsAsync(CancellationToken.None)).Single().Text.PtBr);
        Assert.Equal(2, (await site.RoadmapAsync(CancellationToken.None)).Phases.Count);
        Assert.Null(await new HttpPublicTransparencyGateway(anonymous, online.Caller).LatestAsync(CancellationToken.None));

        var reports = new HttpClientReportGateway(anonymous, online.Caller);
        var report = new ClientReport(ClientReportKind.Crash, Guid.NewGuid(), "1.0.0", "production", "linux", "x86_64", DateTimeOffset.UtcNow, "at Main()", null);
        Assert.Equal(ClientReportOutcome.Accepted, await reports.SubmitAsync(report, CancellationToken.None));
        Assert.Equal(ClientReportRequestDtoKind.Field0, state.ClientReports.Single().Kind);

        Assert.Null(await new HttpGameUpdateFeed(anonymous, online.Caller).LatestAsync("linux", "x86_64", "1.0.0", CancellationToken.None));
    }

    [Fact]
    public async Task A_report_under_a_name_the_wire_lacks_is_refused_without_sending()
    {
        using var online = new OnlineStack();
        var reports = new HttpClientReportGateway(online.Api.Anonymous, online.Caller);
        var report = new ClientReport(ClientReportKind.Crash, Guid.NewGuid(), "1.0.0", "nightly", "linux", "x86_64", DateTimeOffset.UtcNow, null, null);

        Assert.Equal(ClientReportOutcome.Refused, await reports.SubmitAsync(report, CancellationToken.None));
        Assert.Empty(online.Server.State.ClientReports);
    }
}
