// A stand-in for the game's backend: the console's status card and its home page — one block each of
// alerts, queues and numbers, read from the state the other desks keep.
using System.Reflection;
using AlteTor.Contracts.Admin;

namespace AlteTor.Stubs.GameServer;

public sealed partial class GameServerApp
{
    private static void MapAdminStatus(RouteGroupBuilder admin, GameState state)
    {
        admin.MapGet("/status", (HttpContext http) =>
        {
            lock (state.Gate)
            {
                var (_, _, refusal) = state.StaffCaller(http);
                // Everything lives in this process's memory: while it answers, its store answers too.
                return refusal ?? Json(new AdminStatusDto
                {
                    Status = AdminStatusDtoStatus.Ok,
                    Build = typeof(GameServerApp).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "",
                    ServerTime = state.Now, Database = AdminStatusDtoDatabase.Ok, Redis = AdminStatusDtoRedis.Ok,
                    UniverseClock = new AdminStatusClockDto
                    {
                        Ut = state.UniverseTime, Paused = state.PausedAtUt is not null, Reason = state.PauseReason?.ToString().ToLowerInvariant(),
                    },
                });
            }
        });

        admin.MapGet("/home", (HttpContext http) =>
        {
            lock (state.Gate)
            {
                var (_, _, refusal) = state.StaffCaller(http);
                if (refusal is not null) return refusal;
                state.Admin.Due(state);
                var items = new List<AdminHomeItemDto>();
                void Add(string kind, AdminHomeDtoBlock block, string permission, long? count = null, string text = "", DateTimeOffset? at = null, bool attention = false) =>
                    items.Add(new AdminHomeItemDto
                    {
                        Kind = kind, Block = block, Permission = permission, State = AdminHomeItemDtoState.Shown, Attention = attention,
                        Count = count, Text = text, At = at,
                    });

                var broken = state.Admin.FirstBroken();
                Add("audit.chain", AdminHomeDtoBlock.Alerts, "auditRead", broken?.Id, at: state.Now, attention: broken is not null);
                if (TransparencyDrafts(state).LastOrDefault(one => one.Status == MonthlySummaryDtoStatus.Draft) is { } waiting)
                    Add("transparency.summary-to-publish", AdminHomeDtoBlock.Alerts, "transparencyPublish", text: waiting.Month);
                var unapplied = Unapplied(state);
                Add("billing.unapplied-payments", AdminHomeDtoBlock.Alerts, "paymentsRead", unapplied.Count, unapplied.FirstOrDefault()?.StripeId ?? "", attention: unapplied.Count > 0);

                var fresh = state.Feedback.Where(item => state.Admin.TriageOf(item).Status == "new").ToList();
                Add("feedback.new", AdminHomeDtoBlock.Queues, "feedbackRead", fresh.Count, at: fresh.FirstOrDefault()?.CreatedAt);
                var pending = state.Admin.RefundRequests.Values.Where(one => one.Status == RefundRequestDtoStatus.Pending).ToList();
                Add("billing.refund-requests", AdminHomeDtoBlock.Queues, "paymentsRefund", pending.Count, at: pending.MinBy(one => one.RequestedAt)?.RequestedAt);

                Add("players.online", AdminHomeDtoBlock.Numbers, "metricsRead", state.Sessions.Count(one => !one.Ended && one.LastActiveAt >= state.Now - OnlineWithin));
                if (state.Admin.Registrations.LastOrDefault(one => one.CancelledAt is null) is { } release)
                    Add("client.required-version", AdminHomeDtoBlock.Numbers, "releasesManage", text: release.Version,
                        at: release.EnforceAt > state.Now ? release.EnforceAt : null);

                return Json(new AdminHomeDto { Items = items, HeavyActionRule = AdminHomeDtoHeavyActionRule.OnePerson, ReadAt = state.Now });
            }
        });
    }
}
