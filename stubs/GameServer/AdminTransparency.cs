// A stand-in for the game's backend: the monthly transparency summary — drafted for the month just ended
// from what staff did in it (goods granted and taken, refunds), written up in both languages by an owner,
// and published for good (then read publicly, Transparency.cs).
using System.Globalization;
using AlteTor.Contracts.Admin;
using Api = AlteTor.Contracts.Api;

namespace AlteTor.Stubs.GameServer;

public sealed partial class AdminDesk
{
    /// <summary>The summaries by month ("2025-06"), drafts and published.</summary>
    public SortedDictionary<string, MonthlySummaryDto> Summaries { get; } = new(StringComparer.Ordinal);
}

public sealed partial class GameServerApp
{
    private static void MapAdminTransparency(RouteGroupBuilder admin, GameState state)
    {
        admin.MapGet("/transparency", (HttpContext http) =>
        {
            lock (state.Gate)
            {
                var (_, _, refusal) = state.StaffCaller(http, ownerOnly: true);
                return refusal ?? Json(new MonthlySummaryListDto { Summaries = TransparencyDrafts(state) });
            }
        });

        admin.MapPut("/transparency/{month}/text", (string month, SummaryTextRequestDto body, HttpContext http) =>
        {
            lock (state.Gate)
            {
                var (staff, session, refusal) = state.StaffCaller(http, ownerOnly: true);
                if (refusal is not null) return refusal;
                TransparencyDrafts(state);
                if (!state.Admin.Summaries.TryGetValue(month, out var summary)) return Refuse(404, "NOT_FOUND", "No summary for this month.");
                if (summary.Status != MonthlySummaryDtoStatus.Draft) return Refuse(409, "CONFLICT", "A published summary stays as it was.");
                if (body.Text.En?.Length > 4000 || body.Text.PtBR?.Length > 4000) return Refuse(400, "VALIDATION_FAILED", "At most 4000 characters a language.");
                (summary.Text, summary.UpdatedAt) = (body.Text, state.Now);
                state.Record(staff!, session, "transparency.text", "transparency", month);
                return Json(summary);
            }
        });

        admin.MapPost("/transparency/{month}/publish", (string month, PublishSummaryRequestDto body, HttpContext http) =>
        {
            lock (state.Gate)
            {
                var (staff, session, refusal) = state.StaffCaller(http, ownerOnly: true);
                if ((refusal ?? state.HeavyRefusal(staff!, session!, body.Reason, body.CaseRef, body.TwoFactorCode)) is { } refused) return refused;
                TransparencyDrafts(state);
                if (!state.Admin.Summaries.TryGetValue(month, out var summary)) return Refuse(404, "NOT_FOUND", "No summary for this month.");
                if (summary.Status != MonthlySummaryDtoStatus.Draft) return Refuse(409, "CONFLICT", "This summary is published already.");
                if (string.IsNullOrWhiteSpace(summary.Text.En) || string.IsNullOrWhiteSpace(summary.Text.PtBR))
                    return Refuse(400, "VALIDATION_FAILED", "A summary is published in both languages.");
                (summary.Status, summary.PublishedAt, summary.UpdatedAt) = (MonthlySummaryDtoStatus.Published, state.Now, state.Now);
                state.TransparencySummaries.Add(new Api.PublishedSummaryDto
                {
                    Month = month, PublishedAt = state.Now,
                    Text = new Api.LocalizedTextDto { En = summary.Text.En!, PtBR = summary.Text.PtBR! },
                    Numbers = new Api.SummaryNumbersDto
                    {
                        Items = [.. summary.Numbers.Items.Select(item => new Api.SummaryItemDto
                        {
                            Item = item.Item, Name = Text(item.Name), Unit = item.Unit, Quantum = item.Quantum,
                            Given = item.Given, Taken = item.Taken, CorrectionAdded = item.CorrectionAdded, CorrectionRemoved = item.CorrectionRemoved,
                        })],
                        Counts = new Api.SummaryCountsDto
                        {
                            Corrections = summary.Numbers.Counts.Corrections, Freezes = summary.Numbers.Counts.Freezes, Bans = summary.Numbers.Counts.Bans,
                            Suspensions = summary.Numbers.Counts.Suspensions, Refunds = summary.Numbers.Counts.Refunds,
                        },
                    },
                });
                state.Record(staff!, session, "transparency.publish", "transparency", month, body.Reason, body.CaseRef);
                return Json(summary);
            }
        });
    }

    /// <summary>
    /// Every summary, oldest first, with the month just ended drafted when it has none yet. A draft's
    /// numbers follow the ledger and the refunds until it is published.
    /// </summary>
    private static List<MonthlySummaryDto> TransparencyDrafts(GameState state)
    {
        var start = new DateTimeOffset(state.Now.Year, state.Now.Month, 1, 0, 0, 0, TimeSpan.Zero).AddMonths(-1);
        var month = start.ToString("yyyy-MM", CultureInfo.InvariantCulture);
        if (!state.Admin.Summaries.ContainsKey(month))
            state.Admin.Summaries[month] = new MonthlySummaryDto { Month = month, DraftedAt = state.Now, UpdatedAt = state.Now };
        var catalog = Entries(state.GameDataBundles[state.CurrentGameData.Hash], "items");
        foreach (var summary in state.Admin.Summaries.Values.Where(one => one.Status == MonthlySummaryDtoStatus.Draft))
        {
            var from = DateTimeOffset.ParseExact(summary.Month, "yyyy-MM", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
            bool In(DateTimeOffset at) => at >= from && at < from.AddMonths(1);
            summary.Numbers = new SummaryNumbersDto
            {
                Items = [.. state.Admin.Grants.Where(grant => In(grant.At)).GroupBy(grant => grant.Item).Select(item =>
                {
                    using var entry = System.Text.Json.JsonDocument.Parse(catalog.GetValueOrDefault(item.Key, "{}"));
                    var name = entry.RootElement.TryGetProperty("name", out var names) ? names : default;
                    var unit = entry.RootElement.TryGetProperty("unit", out var units) ? units.GetString() ?? "unit" : "unit";
                    string Name(string language) => name.ValueKind == System.Text.Json.JsonValueKind.Object && name.TryGetProperty(language, out var text) ? text.GetString() ?? item.Key : item.Key;
                    return new SummaryItemDto
                    {
                        Item = item.Key, Name = new LocalizedTextDto { En = Name("en"), PtBR = Name("ptBR") }, Unit = unit, Quantum = unit == "t" ? 0.001 : 1,
                        Given = item.Where(grant => grant.Direction == GrantRecordDtoDirection.Give).Sum(grant => grant.Quanta),
                        Taken = item.Where(grant => grant.Direction == GrantRecordDtoDirection.Take).Sum(grant => grant.Quanta),
                    };
                })],
                Counts = new SummaryCountsDto { Refunds = state.Admin.Refunds.Count(refund => In(refund.RefundedAt)) },
            };
        }
        return [.. state.Admin.Summaries.Values];
    }
}
