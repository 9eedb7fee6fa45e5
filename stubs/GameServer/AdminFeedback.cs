// A stand-in for the game's backend: the team's feedback inbox over the players' feedback (Feedback.cs) —
// the queue under its filters, one case with the sender's other cases, triage (internal status and note,
// tags, assignee, duplicate), replies the player sees, pictures, and the team's reply templates. No
// GitHub stands behind it, so issues are off.
using System.Text.Json;
using System.Text.Json.Nodes;
using AlteTor.Contracts.Admin;

namespace AlteTor.Stubs.GameServer;

/// <summary>What the team keeps of one case beside the player's item.</summary>
public sealed class CaseTriage
{
    public string Status { get; set; } = "new";
    public List<string> Tags { get; set; } = [];
    public Guid? Assignee { get; set; }
    public Guid? DuplicateOf { get; set; }

    /// <summary>How many timeline entries the team had seen when it last opened the case.</summary>
    public int Seen { get; set; }
}

public sealed partial class AdminDesk
{
    /// <summary>The team's side of each case, by feedback id.</summary>
    public Dictionary<Guid, CaseTriage> Triage { get; } = [];

    /// <summary>The reply templates, by id.</summary>
    internal Dictionary<Guid, ReplyTemplateDto> ReplyTemplates { get; } = [];

    internal CaseTriage TriageOf(FeedbackItem item) => Triage.TryGetValue(item.Id, out var triage) ? triage : Triage[item.Id] = new();
}

public sealed partial class GameServerApp
{
    private const int InboxPageSize = 25;

    /// <summary>The player's word for each internal status.</summary>
    private static string PlayerStatus(string status) => status switch
    {
        "new" => "received",
        "fixed" or "wont_fix" or "duplicate" or "cannot_reproduce" => "resolved",
        _ => "in_analysis",
    };

    private static readonly string[] InternalStatuses = ["new", "triaged", "waiting_for_info", "planned", "fixed", "wont_fix", "duplicate", "cannot_reproduce"];

    private static void MapAdminFeedback(RouteGroupBuilder admin, GameState state)
    {
        admin.MapGet("/feedback", (string? type, string? status, string? gameVersion, string? os, string? gpuVendor, DateOnly? from, DateOnly? to,
            string? images, string? unreadComments, string? tag, string? assignee, Guid? account, Guid? cursor, HttpContext http) =>
        {
            lock (state.Gate)
            {
                var (_, _, refusal) = state.StaffCaller(http);
                if (refusal is not null) return refusal;
                static bool In(string? list, string? value) => list is null || list.Split(',').Contains(value);
                var (page, more) = Page(state.Feedback.AsEnumerable().Reverse().Where(item =>
                {
                    var triage = state.Admin.TriageOf(item);
                    return In(type, item.Kind) && In(status, triage.Status)
                        && Matches(item, "version", gameVersion) && Matches(item, "os", os) && Matches(item, "vendor", gpuVendor)
                        && (from is null || item.CreatedAt >= new DateTimeOffset(from.Value.ToDateTime(default), TimeSpan.Zero))
                        && (to is null || item.CreatedAt < new DateTimeOffset(to.Value.ToDateTime(default), TimeSpan.Zero))
                        && (images is null || (images == "with") == (item.Images.Count > 0))
                        && (unreadComments != "true" || Unread(item, triage) > 0)
                        && (tag is null || triage.Tags.Contains(tag))
                        && (assignee is null || (assignee == "none" ? triage.Assignee is null : triage.Assignee?.ToString() == assignee))
                        && (account is null || item.AccountId == account);
                }).SkipWhile(item => cursor is not null && item.Id != cursor).Skip(cursor is null ? 0 : 1), null, InboxPageSize);
                return Json(new TeamFeedbackPageDto
                {
                    Items = [.. page.Select(item => Line(state, item))],
                    NextCursor = more ? page[^1].Id.ToString() : null,
                });
            }
        });

        admin.MapGet("/feedback/{id:guid}", (Guid id, HttpContext http) =>
        {
            lock (state.Gate)
            {
                var (_, _, refusal) = state.StaffCaller(http);
                if (refusal is not null) return refusal;
                if (state.Feedback.FirstOrDefault(one => one.Id == id) is not { } item) return Refuse(404, "NOT_FOUND", "No such feedback.");
                // Opening the case reads the comments on it.
                state.Admin.TriageOf(item).Seen = item.Timeline.Count;
                return Json(new TeamFeedbackDetailDto
                {
                    Feedback = Case(state, item),
                    Others = [.. state.Feedback.Where(other => other != item && other.AccountId is not null && other.AccountId == item.AccountId)
                        .Reverse().Select(other => Line(state, other))],
                    GithubIssuesOn = false,
                });
            }
        });

        admin.MapGet("/feedback/{id:guid}/images/{position:int}", (Guid id, int position, HttpContext http) =>
        {
            lock (state.Gate)
            {
                var (_, _, refusal) = state.StaffCaller(http);
                return refusal ?? Picture(state.Feedback.FirstOrDefault(one => one.Id == id), position);
            }
        });

        admin.MapPost("/feedback/{id:guid}/triage", (Guid id, JsonObject body, HttpContext http) =>
        {
            lock (state.Gate)
            {
                var (staff, session, refusal) = state.StaffCaller(http);
                if (refusal is not null) return refusal;
                if (state.Feedback.FirstOrDefault(one => one.Id == id) is not { } item) return Refuse(404, "NOT_FOUND", "No such feedback.");
                var triage = state.Admin.TriageOf(item);
                string? Text(string name) => body[name]?.GetValue<string>();
                var status = Text("status");
                var note = Text("statusNote")?.Trim();
                var duplicateOf = body.ContainsKey("duplicateOf") ? (Guid.TryParse(Text("duplicateOf"), out var original) ? original : null) : triage.DuplicateOf;
                var tags = body["tags"]?.AsArray().Select(tag => tag!.GetValue<string>()).ToList();
                if (status is not null && !InternalStatuses.Contains(status))
                    return Refuse(400, "VALIDATION_FAILED", "No such status.");
                if (status is "fixed" or "wont_fix" && string.IsNullOrEmpty(note))
                    return Refuse(400, "VALIDATION_FAILED", "This status takes a note.");
                if ((status ?? triage.Status) == "duplicate" && (duplicateOf is null || duplicateOf == id || state.Feedback.All(one => one.Id != duplicateOf)))
                    return Refuse(400, "VALIDATION_FAILED", "A duplicate names another case.");
                if (tags is { Count: > 10 } || tags?.Any(one => one.Length is 0 or > 32) == true)
                    return Refuse(400, "VALIDATION_FAILED", "At most ten tags of 32 characters.");

                if (tags is not null) triage.Tags = tags;
                if (body.ContainsKey("assigneeId")) triage.Assignee = Guid.TryParse(Text("assigneeId"), out var assigneeId) ? assigneeId : null;
                triage.DuplicateOf = duplicateOf;
                if (status is not null)
                {
                    triage.Status = status;
                    item.Status = PlayerStatus(status);
                    item.StatusNote = string.IsNullOrEmpty(note) ? null : note;
                    var changed = Event("status_changed", state.Now, status: item.Status);
                    changed["note"] = item.StatusNote;
                    changed["internalStatus"] = status;
                    changed["staffAccountId"] = staff!.Id.ToString();
                    item.Timeline.Add(changed);
                    triage.Seen = item.Timeline.Count;
                }
                item.UpdatedAt = state.Now;
                state.Record(staff!, session, "feedback.triage", "feedback", id, note);
                return Json(Case(state, item));
            }
        });

        admin.MapPost("/feedback/{id:guid}/replies", (Guid id, FeedbackReplyRequestDto body, HttpContext http) =>
        {
            lock (state.Gate)
            {
                var (staff, session, refusal) = state.StaffCaller(http);
                if (refusal is not null) return refusal;
                if (state.Feedback.FirstOrDefault(one => one.Id == id) is not { } item) return Refuse(404, "NOT_FOUND", "No such feedback.");
                if (body.Text.Trim() is not { Length: > 0 and <= 5000 } text) return Refuse(400, "VALIDATION_FAILED", "A reply of 1 to 5000 characters.");
                var reply = Event("reply", state.Now, text: text);
                reply["staffAccountId"] = staff!.Id.ToString();
                item.Timeline.Add(reply);
                item.UpdatedAt = state.Now;
                state.Admin.TriageOf(item).Seen = item.Timeline.Count;
                state.Record(staff, session, "feedback.reply", "feedback", id);
                return Json(new FeedbackReplyResultDto { Feedback = Case(state, item) });
            }
        });

        admin.MapPost("/feedback/{id:guid}/github-issue", (Guid id, bool dryRun, GithubIssueRequestDto body, HttpContext http) =>
        {
            lock (state.Gate)
            {
                var (_, _, refusal) = state.StaffCaller(http);
                return refusal ?? Refuse(409, "FEEDBACK_GITHUB_ISSUES_OFF", "Issues are not linked to a repository here.");
            }
        });

        admin.MapGet("/feedback/templates", (HttpContext http) =>
        {
            lock (state.Gate)
            {
                var (_, _, refusal) = state.StaffCaller(http);
                return refusal ?? Json(new ReplyTemplateListDto { Items = [.. state.Admin.ReplyTemplates.Values] });
            }
        });

        admin.MapPut("/feedback/templates/{id:guid}", (Guid id, ReplyTemplateRequestDto body, HttpContext http) =>
        {
            lock (state.Gate)
            {
                var (staff, session, refusal) = state.StaffCaller(http);
                if (refusal is not null) return refusal;
                var template = state.Admin.ReplyTemplates[id] = new ReplyTemplateDto { Id = id, Title = body.Title, Text = body.Text };
                state.Record(staff!, session, "feedback.template.save", "template", id);
                return Json(template);
            }
        });

        admin.MapDelete("/feedback/templates/{id:guid}", (Guid id, HttpContext http) =>
        {
            lock (state.Gate)
            {
                var (staff, session, refusal) = state.StaffCaller(http);
                if (refusal is not null) return refusal;
                if (!state.Admin.ReplyTemplates.Remove(id)) return Refuse(404, "NOT_FOUND", "No such template.");
                state.Record(staff!, session, "feedback.template.remove", "template", id);
                return Results.NoContent();
            }
        });
    }

    /// <summary>The player's comments the team has not opened the case since.</summary>
    private static int Unread(FeedbackItem item, CaseTriage triage) =>
        item.Timeline.Skip(triage.Seen).Count(entry => entry["kind"]?.GetValue<string>() == "comment");

    /// <summary>Whether a fact the client sent, looked for by name in its technical data, holds the value.</summary>
    private static bool Matches(FeedbackItem item, string fact, string? value) =>
        value is null || string.Equals(Fact(item, fact), value, StringComparison.OrdinalIgnoreCase);

    private static string? Fact(FeedbackItem item, string name)
    {
        static string? Find(JsonNode? node, string name) => node switch
        {
            JsonObject json => json.Select(pair => pair.Key == name && pair.Value is JsonValue value && value.TryGetValue(out string? text)
                ? text : Find(pair.Value, name)).FirstOrDefault(found => found is not null),
            JsonArray array => array.Select(one => Find(one, name)).FirstOrDefault(found => found is not null),
            _ => null,
        };
        return Find(JsonNode.Parse(item.Document)?["technicalData"], name);
    }

    private static TeamFeedbackLineDto Line(GameState state, FeedbackItem item)
    {
        var triage = state.Admin.TriageOf(item);
        return new TeamFeedbackLineDto
        {
            Id = item.Id, Type = item.Kind ?? "", Summary = item.Summary, Status = triage.Status, Tags = [.. triage.Tags],
            AssigneeId = triage.Assignee?.ToString(), AccountId = item.AccountId?.ToString(), GameVersion = Fact(item, "version"),
            Os = Fact(item, "os"), ImageCount = item.Images.Count, UnreadComments = Unread(item, triage), CreatedAt = item.CreatedAt, UpdatedAt = item.UpdatedAt,
        };
    }

    private static TeamFeedbackDto Case(GameState state, FeedbackItem item)
    {
        var triage = state.Admin.TriageOf(item);
        var document = JsonNode.Parse(item.Document)!;
        return new TeamFeedbackDto
        {
            Id = item.Id, Type = item.Kind ?? "", Summary = item.Summary, Description = item.Description, Status = triage.Status,
            StatusNote = item.StatusNote ?? "", PlayerStatus = item.Status, Tags = [.. triage.Tags], AssigneeId = triage.Assignee?.ToString(),
            DuplicateOf = triage.DuplicateOf?.ToString(),
            Sender = new TeamFeedbackSenderDto
            {
                Kind = item.AccountId is null ? TeamFeedbackSenderDtoKind.Anonymous : TeamFeedbackSenderDtoKind.Account,
                AccountId = item.AccountId?.ToString(), HasReplyEmail = document["replyEmail"] is not null,
            },
            CreatedAt = item.CreatedAt, UpdatedAt = item.UpdatedAt,
            TechnicalData = JsonSerializer.SerializeToElement(document["technicalData"]),
            Place = JsonSerializer.SerializeToElement(document["place"]),
            Logs = new TeamFeedbackLogsDto
            {
                Lines = [.. document["logs"]?["lines"]?.AsArray().Select(line => line?.ToString() ?? "") ?? []],
                RecentErrors = [.. document["logs"]?["recentErrors"]?.AsArray().Select(line => line?.ToString() ?? "") ?? []],
            },
            Images = [.. item.Images.Select((image, position) => new TeamFeedbackImageDto
            {
                Position = position, Format = image.Format, SizeBytes = image.Data.Length,
                Width = PngSize(image.Data).Width, Height = PngSize(image.Data).Height,
            })],
            Timeline = [.. item.Timeline.Select(entry => new TeamTimelineEntryDto
            {
                Kind = entry["kind"]?.GetValue<string>() switch { "reply" => TeamTimelineEntryDtoKind.Reply, "comment" => TeamTimelineEntryDtoKind.Comment, _ => TeamTimelineEntryDtoKind.StatusChanged },
                At = entry["at"]!.GetValue<DateTimeOffset>(), Status = entry["internalStatus"]?.GetValue<string>() ?? "",
                Note = entry["note"]?.GetValue<string>(), Text = entry["text"]?.GetValue<string>(), StaffAccountId = entry["staffAccountId"]?.GetValue<string>(),
            })],
        };
    }
}
