// A stand-in for the game's backend: staff announcements — drafts, edits, publishing (it then shows in the
// public list, GameState.Announcements, which the realtime endpoint sends to players as it changes) and
// withdrawing.
using AlteTor.Contracts.Admin;
using Api = AlteTor.Contracts.Api;

namespace AlteTor.Stubs.GameServer;

public sealed partial class AdminDesk
{
    /// <summary>Every announcement staff wrote, by id.</summary>
    public Dictionary<Guid, AdminAnnouncementDto> Announcements { get; } = [];
}

public sealed partial class GameServerApp
{
    private static void MapAdminAnnouncements(RouteGroupBuilder admin, GameState state)
    {
        admin.MapGet("/announcements", (HttpContext http) =>
        {
            lock (state.Gate)
            {
                var (_, _, refusal) = state.StaffCaller(http);
                return refusal ?? Json(new AdminAnnouncementsDto
                {
                    Announcements = [.. state.Admin.Announcements.Values.OrderByDescending(one => one.UpdatedAt)],
                });
            }
        });

        admin.MapPost("/announcements", (AnnouncementContentRequestDto body, HttpContext http) =>
            WriteAnnouncement(state, http, null, body));

        admin.MapPut("/announcements/{id:guid}", (Guid id, AnnouncementContentRequestDto body, HttpContext http) =>
            WriteAnnouncement(state, http, id, body));

        admin.MapPost("/announcements/{id:guid}/publish", (Guid id, HttpContext http) =>
            ActOnAnnouncement(state, http, id, "publish", announcement =>
            {
                if (announcement.Text.En.Trim().Length == 0 || announcement.Text.PtBR.Trim().Length == 0)
                    return Refuse(400, "ANNOUNCEMENT_TRANSLATION_MISSING", "An announcement goes out in both languages.");
                announcement.Status = AdminAnnouncementDtoStatus.Published;
                Show(state, announcement);
                return null;
            }));

        admin.MapPost("/announcements/{id:guid}/withdraw", (Guid id, HttpContext http) =>
            ActOnAnnouncement(state, http, id, "withdraw", announcement =>
            {
                if (announcement.Status != AdminAnnouncementDtoStatus.Published)
                    return Refuse(409, "CONFLICT", "Only a published announcement is withdrawn.");
                announcement.Status = AdminAnnouncementDtoStatus.Withdrawn;
                state.Announcements.RemoveAll(shown => shown.Id == announcement.Id);
                return null;
            }));
    }

    private static IResult WriteAnnouncement(GameState state, HttpContext http, Guid? id, AnnouncementContentRequestDto body)
    {
        lock (state.Gate)
        {
            var (staff, session, refusal) = state.StaffCaller(http);
            if (refusal is not null) return refusal;
            if (body.EndsAt <= body.StartsAt) return Refuse(400, "VALIDATION_FAILED", "An announcement ends after it starts.");
            var announcement = id is { } known ? state.Admin.Announcements.GetValueOrDefault(known) : new AdminAnnouncementDto { Id = Guid.NewGuid() };
            if (announcement is null) return Refuse(404, "NOT_FOUND", "No such announcement.");
            if (announcement.Status == AdminAnnouncementDtoStatus.Withdrawn) return Refuse(409, "CONFLICT", "A withdrawn announcement stays as it was.");
            state.Admin.Announcements[announcement.Id] = announcement;
            announcement.Text = new LocalizedTextDto { En = body.Text.En ?? "", PtBR = body.Text.PtBR ?? "" };
            announcement.Form = By<AdminAnnouncementDtoForm>(body.Form);
            (announcement.StartsAt, announcement.EndsAt, announcement.Audience) = (body.StartsAt, body.EndsAt, body.Audience);
            announcement.UpdatedAt = state.Now;
            // A published announcement shows as edited at once.
            if (announcement.Status == AdminAnnouncementDtoStatus.Published) Show(state, announcement);
            state.Record(staff!, session, "announcement.save", "announcement", announcement.Id);
            return Json(announcement);
        }
    }

    private static IResult ActOnAnnouncement(GameState state, HttpContext http, Guid id, string action, Func<AdminAnnouncementDto, IResult?> act)
    {
        lock (state.Gate)
        {
            var (staff, session, refusal) = state.StaffCaller(http);
            if (refusal is not null) return refusal;
            if (!state.Admin.Announcements.TryGetValue(id, out var announcement)) return Refuse(404, "NOT_FOUND", "No such announcement.");
            if (act(announcement) is { } refused) return refused;
            announcement.UpdatedAt = state.Now;
            state.Record(staff!, session, "announcement." + action, "announcement", id);
            return Json(announcement);
        }
    }

    /// <summary>Puts the announcement in the public list, replacing the copy shown before.</summary>
    private static void Show(GameState state, AdminAnnouncementDto announcement)
    {
        state.Announcements.RemoveAll(shown => shown.Id == announcement.Id);
        state.Announcements.Add(new Api.AnnouncementDto
        {
            Id = announcement.Id, Form = By<Api.AnnouncementDtoForm>(announcement.Form),
            Text = Text(announcement.Text),
            StartsAt = announcement.StartsAt, EndsAt = announcement.EndsAt,
        });
    }
}
