// A stand-in for the game's backend: the staff audit log — its pages under a filter, newest first, the
// check of its hash chain, and its export as CSV.
using System.Globalization;
using System.Text;
using AlteTor.Contracts.Admin;

namespace AlteTor.Stubs.GameServer;

public sealed partial class GameServerApp
{
    private static void MapAdminAudit(RouteGroupBuilder admin, GameState state)
    {
        admin.MapGet("/audit/chain", (HttpContext http) =>
        {
            lock (state.Gate)
            {
                var (_, _, refusal) = state.StaffCaller(http);
                if (refusal is not null) return refusal;
                // Checked as it is asked for: every row's hash is worked out again from the one before it.
                var broken = state.Admin.FirstBroken();
                var intactUpTo = state.Admin.Audit.TakeWhile(row => row != broken).LastOrDefault();
                return Json(new AuditChainDto
                {
                    LastCheck = new AuditChainCheckDto
                    {
                        CheckedAt = state.Now.ToString("O", CultureInfo.InvariantCulture),
                        Intact = broken is null,
                        Anchor = intactUpTo is null ? null : new AuditAnchorDto { EntryAt = intactUpTo.At.ToString("O", CultureInfo.InvariantCulture) },
                        BrokenEntryId = broken?.Id,
                    },
                });
            }
        });

        admin.MapGet("/audit/entries", (string? actorId, string? action, string? targetType, string? targetId, DateTimeOffset? from,
            DateTimeOffset? to, string? words, long? before, long? after, int? limit, HttpContext http) =>
        {
            lock (state.Gate)
            {
                var (_, _, refusal) = state.StaffCaller(http);
                if (refusal is not null) return refusal;
                var (page, more) = Page(AuditMatches(state, actorId, action, targetType, targetId, from, to, words)
                    .Where(row => (before is null || row.Id < before) && (after is null || row.Id > after)), limit, 50);
                return Json(new AuditPageDto
                {
                    Entries = [.. page.Select(row => new AuditEntryDto
                    {
                        Id = row.Id, At = row.At, Ut = row.Ut,
                        Actor = new AuditActorDto { StaffAccountId = row.Actor.ToString(), Role = By<AuditActorDtoRole>(row.Role), Email = row.Email },
                        Action = row.Action, Target = new AuditTargetDto { Type = row.TargetType, Id = row.TargetId },
                        Reason = row.Reason, CaseRef = row.CaseRef, SessionId = row.SessionId?.ToString(), ClientVersion = row.ClientVersion,
                        Result = AuditEntryDtoResult.Succeeded, Hash = row.Hash,
                    })],
                    NextBefore = more ? page[^1].Id : null,
                });
            }
        });

        admin.MapGet("/audit/export", (string? actorId, string? action, string? targetType, string? targetId, DateTimeOffset? from,
            DateTimeOffset? to, string? words, HttpContext http) =>
        {
            lock (state.Gate)
            {
                var (_, _, refusal) = state.StaffCaller(http);
                if (refusal is not null) return refusal;
                var csv = new StringBuilder("id,at,actor,action,target_type,target_id,reason,case_ref,hash\n");
                foreach (var row in AuditMatches(state, actorId, action, targetType, targetId, from, to, words))
                    csv.AppendLine(string.Join(',', new[] { row.Id.ToString(CultureInfo.InvariantCulture), row.At.ToString("O", CultureInfo.InvariantCulture),
                        row.Email, row.Action, row.TargetType, row.TargetId, row.Reason, row.CaseRef ?? "", row.Hash }.Select(Csv)));
                return Results.File(Encoding.UTF8.GetBytes(csv.ToString()), "text/csv", "audit.csv");
            }
        });
    }

    /// <summary>The rows a filter keeps, newest first; words are looked for in the action, the target and the reason.</summary>
    private static IEnumerable<AuditRecord> AuditMatches(GameState state, string? actorId, string? action, string? targetType, string? targetId,
        DateTimeOffset? from, DateTimeOffset? to, string? words) =>
        state.Admin.Audit.AsEnumerable().Reverse().Where(row =>
            (actorId is null || row.Actor.ToString() == actorId) && (action is null || row.Action == action)
            && (targetType is null || row.TargetType == targetType) && (targetId is null || row.TargetId == targetId)
            && (from is null || row.At >= from) && (to is null || row.At < to)
            && (words is null || $"{row.Action} {row.TargetType} {row.TargetId} {row.Reason}".Contains(words, StringComparison.OrdinalIgnoreCase)));

    private static string Csv(string value) =>
        value.IndexOfAny([',', '"', '\n']) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";
}
