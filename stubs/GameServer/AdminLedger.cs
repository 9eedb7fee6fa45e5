// A stand-in for the game's backend: the item ledger as far as staff write it — grants give goods into a
// company's container or take them out, each one a balanced double-entry transaction — with its explorer,
// its export, and its checks: an incremental one over what was written since the last, and one on demand.
using System.Text;
using System.Text.Json;
using AlteTor.Contracts.Admin;

namespace AlteTor.Stubs.GameServer;

/// <summary>One line of a ledger transaction: whose account, of which asset, and how much moved.</summary>
public sealed record LedgerEntry(int LineNo, string Owner, string Asset, Guid? Container, LedgerAccountDtoKind Kind, long Quanta);

/// <summary>One ledger transaction.</summary>
public sealed record LedgerRecord(long Id, string Kind, long Ut, DateTimeOffset At, Guid Actor, string Command, string Metadata, IReadOnlyList<LedgerEntry> Lines);

public sealed partial class AdminDesk
{
    public List<LedgerRecord> Ledger { get; } = [];

    public List<GrantRecordDto> Grants { get; } = [];

    public List<LedgerCheckRunDto> Checks { get; } = [];

    /// <summary>How many transactions the last incremental check covered.</summary>
    private int _checked;

    /// <summary>What the ledger holds of an asset in a container: the sum of its holding lines.</summary>
    internal long Held(Guid container, string asset) => Ledger.SelectMany(one => one.Lines)
        .Where(line => line.Container == container && line.Asset == asset && line.Kind == LedgerAccountDtoKind.Holding).Sum(line => line.Quanta);

    /// <summary>A check over some transactions: every transaction sums to nothing per asset, and no holding is negative.</summary>
    internal LedgerCheckRunDto Check(GameState state, LedgerCheckRunDtoKind kind, IReadOnlyList<LedgerRecord> scope, LedgerCheckScopeDto range)
    {
        var findings = scope.SelectMany(one => one.Lines.GroupBy(line => line.Asset)
                .Where(asset => asset.Sum(line => line.Quanta) != 0)
                .Select(asset => new LedgerCheckFindingDto { Rule = LedgerCheckFindingDtoRule.Unbalanced, Asset = asset.Key, TxId = one.Id, Found = asset.Sum(line => line.Quanta) }))
            .Concat(scope.SelectMany(one => one.Lines).Where(line => line.Kind == LedgerAccountDtoKind.Holding).Select(line => (line.Container!.Value, line.Asset)).Distinct()
                .Where(account => Held(account.Value, account.Asset) < 0)
                .Select(account => new LedgerCheckFindingDto { Rule = LedgerCheckFindingDtoRule.Negative, Asset = account.Asset, Found = Held(account.Value, account.Asset) }))
            .ToList();
        var run = new LedgerCheckRunDto
        {
            Id = Checks.Count + 1, Kind = kind, CheckedAt = state.Now, Ut = state.UniverseTime, Transactions = scope.Count,
            Accounts = scope.SelectMany(one => one.Lines).Select(line => (line.Owner, line.Asset, line.Container)).Distinct().Count(),
            FindingCount = findings.Count, Findings = findings, Scope = range,
        };
        Checks.Add(run);
        return run;
    }

    /// <summary>The incremental check over what was written since the last one.</summary>
    private void CheckDue(GameState state)
    {
        if (_checked == Ledger.Count) return;
        Check(state, LedgerCheckRunDtoKind.Incremental, Ledger[_checked..], new LedgerCheckScopeDto());
        _checked = Ledger.Count;
    }
}

public sealed partial class GameServerApp
{
    private static void MapAdminLedger(RouteGroupBuilder admin, GameState state)
    {
        admin.MapGet("/ledger/transactions", (Guid? company, string? asset, Guid? container, string? kinds, long? fromUt, long? toUt, string? actor,
            string? command, long? parent, long? before, int? limit, HttpContext http) =>
        {
            lock (state.Gate)
            {
                var (_, _, refusal) = state.StaffCaller(http);
                if (refusal is not null) return refusal;
                var (page, more) = Page(LedgerMatches(state, company, asset, container, kinds, fromUt, toUt, actor, command).Where(one => before is null || one.Id < before), limit, 50);
                return Json(new LedgerPageDto { Transactions = [.. page.Select(Transaction)], NextBefore = more ? page[^1].Id : null });
            }
        });

        admin.MapGet("/ledger/transactions/{id:long}", (long id, HttpContext http) =>
        {
            lock (state.Gate)
            {
                var (_, _, refusal) = state.StaffCaller(http);
                if (refusal is not null) return refusal;
                if (state.Admin.Ledger.FirstOrDefault(one => one.Id == id) is not { } record) return Refuse(404, "NOT_FOUND", "No such transaction.");
                return Json(new LedgerTransactionViewDto
                {
                    Transaction = Transaction(record),
                    Pairs = [.. record.Lines.GroupBy(line => line.Asset).Select(asset => new LedgerPairDto
                    {
                        Asset = asset.Key, From = [.. asset.Where(line => line.Quanta < 0).Select(line => line.LineNo)], To = [.. asset.Where(line => line.Quanta > 0).Select(line => line.LineNo)],
                    })],
                    // A grant has no parent transaction: its provenance is itself.
                    Provenance = new LedgerProvenanceNodeDto { Id = record.Id, Ut = record.Ut, Kind = record.Kind },
                });
            }
        });

        admin.MapGet("/ledger/export", (Guid? company, string? asset, Guid? container, string? kinds, long? fromUt, long? toUt, string? actor, string? command, HttpContext http) =>
        {
            lock (state.Gate)
            {
                var (_, _, refusal) = state.StaffCaller(http);
                if (refusal is not null) return refusal;
                var csv = new StringBuilder("transaction,kind,ut,at,line,owner,asset,container,account_kind,quanta\n");
                foreach (var record in LedgerMatches(state, company, asset, container, kinds, fromUt, toUt, actor, command))
                    foreach (var line in record.Lines)
                        csv.AppendLine(FormattableString.Invariant($"{record.Id},{record.Kind},{record.Ut},{record.At:O},{line.LineNo},{line.Owner},{line.Asset},{line.Container},{line.Kind},{line.Quanta}"));
                return Results.File(Encoding.UTF8.GetBytes(csv.ToString()), "text/csv", "ledger.csv");
            }
        });

        admin.MapGet("/ledger/checks", (string? kind, long? before, int? limit, HttpContext http) =>
        {
            lock (state.Gate)
            {
                var (_, _, refusal) = state.StaffCaller(http);
                if (refusal is not null) return refusal;
                state.Admin.Due(state);
                // Without a kind only the scheduled runs are listed.
                var kinds = (kind ?? "incremental,full").Split(',');
                var (page, more) = Page(state.Admin.Checks.AsEnumerable().Reverse()
                    .Where(run => kinds.Contains(run.Kind switch { LedgerCheckRunDtoKind.Full => "full", LedgerCheckRunDtoKind.OnDemand => "on_demand", _ => "incremental" })
                        && (before is null || run.Id < before)), limit, 20);
                return Json(new LedgerCheckPageDto { Runs = page, NextBefore = more ? page[^1].Id : null });
            }
        });

        admin.MapPost("/ledger/checks", (RunLedgerCheckDto body, HttpContext http) =>
        {
            lock (state.Gate)
            {
                var (staff, session, refusal) = state.StaffCaller(http);
                if (refusal is not null) return refusal;
                var scope = LedgerMatches(state, body.Company, body.Asset, null, null, body.FromUt, body.ToUt, null, null).ToList();
                var run = state.Admin.Check(state, LedgerCheckRunDtoKind.OnDemand, scope,
                    new LedgerCheckScopeDto { Asset = body.Asset, Owner = body.Company?.ToString(), FromUt = body.FromUt, ToUt = body.ToUt });
                state.Record(staff!, session, "ledger.check", "ledger", run.Id!.Value);
                return Json(run);
            }
        });

        admin.MapGet("/grants", (Guid? company, long? before, int? limit, HttpContext http) =>
        {
            lock (state.Gate)
            {
                var (_, _, refusal) = state.StaffCaller(http);
                if (refusal is not null) return refusal;
                var (page, more) = Page(state.Admin.Grants.AsEnumerable().Reverse()
                    .Where(grant => (company is null || grant.CompanyId == company) && (before is null || grant.TransactionId < before)), limit, 50);
                return Json(new GrantPageDto { Grants = page, NextBefore = more ? page[^1].TransactionId : null });
            }
        });

        admin.MapPost("/grants", (GrantItemsDto body, HttpContext http) =>
        {
            lock (state.Gate)
            {
                var (staff, session, refusal) = state.StaffCaller(http);
                if ((refusal ?? state.HeavyRefusal(staff!, session!, body.Reason, body.CaseRef, body.TwoFactorCode, linkRequired: true)) is { } refused)
                    return refused;
                if (state.Companies.Values.FirstOrDefault(one => one.Id == body.CompanyId) is not { } company)
                    return Refuse(404, "COMPANY_NOT_FOUND", "No such company.");
                if (body.Quanta <= 0 || !Entries(state.GameDataBundles[state.CurrentGameData.Hash], "items").ContainsKey(body.Item))
                    return Refuse(400, "VALIDATION_FAILED", "An item of the game data, and a quantity above nothing.");
                var before = state.Admin.Held(body.Container, body.Item);
                var give = body.Direction == GrantItemsDtoDirection.Give;
                if (!give && before < body.Quanta) return Refuse(409, "INSUFFICIENT_GOODS", "The container holds less than that.");
                var signed = give ? body.Quanta : -body.Quanta;
                var record = new LedgerRecord(state.Admin.Ledger.Count + 1, "grant", state.UniverseTime, state.Now, staff!.Id, Guid.NewGuid().ToString(),
                    JsonSerializer.Serialize(new { reason = body.Reason.Trim(), caseRef = body.CaseRef, category = body.ReasonCategory.ToString().ToLowerInvariant() }),
                    [
                        new LedgerEntry(1, "admin", body.Item, null, give ? LedgerAccountDtoKind.Source : LedgerAccountDtoKind.Sink, -signed),
                        new LedgerEntry(2, body.CompanyId.ToString(), body.Item, body.Container, LedgerAccountDtoKind.Holding, signed),
                    ]);
                state.Admin.Ledger.Add(record);
                state.Admin.Grants.Add(new GrantRecordDto
                {
                    TransactionId = record.Id, Ut = record.Ut, At = record.At, Direction = give ? GrantRecordDtoDirection.Give : GrantRecordDtoDirection.Take,
                    CompanyId = body.CompanyId, Container = body.Container, Item = body.Item, Quanta = body.Quanta, StaffAccountId = staff.Id.ToString(),
                    ReasonCategory = By<GrantRecordDtoReasonCategory>(body.ReasonCategory), CommandId = record.Command,
                });
                state.Record(staff, session, give ? "grant.give" : "grant.take", "company", body.CompanyId, body.Reason, body.CaseRef);
                return Json(new ItemGrantDto
                {
                    Direction = give ? ItemGrantDtoDirection.Give : ItemGrantDtoDirection.Take, CompanyId = body.CompanyId, Container = body.Container,
                    Place = company.Name, Item = body.Item, Quanta = body.Quanta, Before = before, After = before + signed, TransactionId = record.Id,
                });
            }
        });
    }

    /// <summary>The transactions a filter keeps, newest first.</summary>
    private static IEnumerable<LedgerRecord> LedgerMatches(GameState state, Guid? company, string? asset, Guid? container, string? kinds,
        long? fromUt, long? toUt, string? actor, string? command) =>
        state.Admin.Ledger.AsEnumerable().Reverse().Where(one =>
            (company is null || one.Lines.Any(line => line.Owner == company.ToString())) && (asset is null || one.Lines.Any(line => line.Asset == asset))
            && (container is null || one.Lines.Any(line => line.Container == container)) && (kinds is null || kinds.Split(',').Contains(one.Kind))
            && (fromUt is null || one.Ut >= fromUt) && (toUt is null || one.Ut < toUt)
            && (actor is null || actor == one.Actor.ToString()) && (command is null || command == one.Command));

    private static LedgerTransactionDto Transaction(LedgerRecord record) => new()
    {
        Id = record.Id, Kind = record.Kind, Ut = record.Ut, At = record.At,
        Actor = new LedgerActorDto { Type = LedgerActorDtoType.Staff, Id = record.Actor.ToString() },
        Cause = new LedgerCauseDto { Type = LedgerCauseDtoType.Grant, Id = record.Command }, Metadata = record.Metadata,
        Lines = [.. record.Lines.Select(line => new LedgerLineDto
        {
            LineNo = line.LineNo, Quanta = line.Quanta,
            Account = new LedgerAccountDto { Owner = line.Owner, Asset = line.Asset, Container = line.Container, Kind = line.Kind },
        })],
    };
}
