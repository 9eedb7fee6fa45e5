/*
 * Adapts the team inbox's feedback operations to calls on the generated admin HTTP client, and
 * maps the returned DTOs back into inbox models. Each public method builds any request DTO first.
 * It then runs the client call through ApiCaller.CallAsync with the caller's cancellation token
 * and converts the response with the private static mapping helpers. Ids go out as "D"-format GUID
 * strings and come back through GuidOf, which turns missing or unparseable text into null. One
 * AdminClient is built in the constructor from the pipeline's authenticated handler and shared by
 * every call.
 */
using System.Globalization;
using System.Text.Json;
using AlteTor.Api.Feedback;
using AlteTor.Contracts.Admin;

namespace AlteTor.Api.Admin;

/// <summary>Calls the admin feedback endpoints used by the team inbox.</summary>
public sealed class HttpAdminFeedbackGateway : IAdminFeedbackGateway
{
    private readonly AdminClient _client;
    private readonly ApiCaller _caller;

    public HttpAdminFeedbackGateway(ApiPipeline pipeline, ApiCaller caller)
    {
        ArgumentNullException.ThrowIfNull(pipeline);
        ArgumentNullException.ThrowIfNull(caller);
        // The client is built on the authenticated pipeline, so every admin call below goes out on
        // that handler.
        _client = new AdminClient(pipeline.Authenticated) { ReadResponseAsString = true };
        _caller = caller;
    }

    public async Task<TeamFeedbackPage> ListAsync(string query, Guid? after, CancellationToken cancel)
    {
        ArgumentNullException.ThrowIfNull(query);
        // Only the names read by Filter below are used. For example, "?status=open&tag=ui&x=1"
        // yields status "open" and tag "ui", and the key x is ignored.
        var filters = ParseQuery(query);
        // A filter absent from the query passes null for that client parameter.
        string? Filter(string name) => filters.GetValueOrDefault(name);
        TeamFeedbackPageDto page = await _caller.CallAsync(
            token => _client.AdminFeedbackListAsync(
                type: Filter("type"),
                status: Filter("status"),
                gameVersion: Filter("gameVersion"),
                os: Filter("os"),
                gpuVendor: Filter("gpuVendor"),
                from: Filter("from"),
                to: Filter("to"),
                images: Filter("images"),
                unreadComments: Filter("unreadComments"),
                tag: Filter("tag"),
                assignee: Filter("assignee"),
                account: Filter("account"),
                cursor: after is { } cursor ? IdOf(cursor) : null,
                token: token),
            cancel).ConfigureAwait(false);
        // A missing or unparseable NextCursor becomes a null Guid in the returned page.
        return new TeamFeedbackPage([.. page.Items.Select(ToLine)], GuidOf(page.NextCursor));
    }

    public async Task<TeamFeedbackView> GetAsync(Guid id, CancellationToken cancel)
    {
        TeamFeedbackDetailDto view = await _caller.CallAsync(
            token => _client.AdminFeedbackOneAsync(IdOf(id), token),
            cancel).ConfigureAwait(false);
        // The GitHub issue state is optional and maps to null when the detail carries none.
        // GithubIssuesOn is passed through unchanged.
        return new TeamFeedbackView(ToFeedback(view.Feedback), [.. view.Others.Select(ToLine)], view.GithubIssue is { } issue ? ToIssue(issue) : null, view.GithubIssuesOn);
    }

    /// <summary>
    /// The image is returned as a byte array rather than a stream.
    /// </summary>
    public Task<byte[]> GetImageAsync(Guid id, int position, CancellationToken cancel) => _caller.CallAsync(async token =>
    {
        // The response stream is copied completely into memory inside the CallAsync body, so the
        // response and buffer are both disposed before the bytes leave.
        using var file = await _client.AdminFeedbackImageAsync(IdOf(id), position, token).ConfigureAwait(false);
        using var bytes = new MemoryStream();
        await file.Stream.CopyToAsync(bytes, token).ConfigureAwait(false);
        return bytes.ToArray();
    }, cancel);

    public async Task<TeamFeedback> TriageAsync(Guid id, TriageChange change, CancellationToken cancel)
    {
        ArgumentNullException.ThrowIfNull(change);
        TriageFeedbackRequestDto request = TriageRequestOf(change);
        return ToFeedback(await _caller.CallAsync(token => _client.AdminFeedbackTriageAsync(IdOf(id), request, token), cancel).ConfigureAwait(false));
    }

    public async Task<TeamFeedback> ReplyAsync(Guid id, string text, CancellationToken cancel)
    {
        ArgumentNullException.ThrowIfNull(text);
        FeedbackReplyResultDto answer = await _caller.CallAsync(
            token => _client.AdminFeedbackReplyAsync(IdOf(id), new FeedbackReplyRequestDto { Text = text }, token),
            cancel).ConfigureAwait(false);
        return ToFeedback(answer.Feedback);
    }

    public async Task<IssueAnswer> RequestIssueAsync(Guid id, bool dryRun, string? title, string? body, CancellationToken cancel)
    {
        var request = new GithubIssueRequestDto();
        // Title and body are set only when given, so a null argument leaves the DTO's own default
        // in place.
        if (title is not null) request.Title = title;
        if (body is not null) request.Body = body;
        GithubIssueAnswerDto answer = await _caller.CallAsync(
            token => _client.AdminFeedbackGithubIssueAsync(IdOf(id), dryRun, request, token),
            cancel).ConfigureAwait(false);
        // Labels are copied into a new collection, and the stored issue request is mapped only
        // when present.
        return new IssueAnswer(answer.Preview, answer.Title, answer.Body, [.. answer.Labels], answer.Request is { } stored ? ToIssue(stored) : null);
    }

    public async Task<IReadOnlyList<ReplyTemplate>> ListTemplatesAsync(CancellationToken cancel)
    {
        ReplyTemplateListDto list = await _caller.CallAsync(token => _client.AdminFeedbackTemplatesListAsync(token), cancel).ConfigureAwait(false);
        return [.. list.Items.Select(ToTemplate)];
    }

    public async Task<ReplyTemplate> SaveTemplateAsync(ReplyTemplate template, CancellationToken cancel)
    {
        ArgumentNullException.ThrowIfNull(template);
        // A template missing a language is sent with an empty string for it (see TextOf).
        var request = new ReplyTemplateRequestDto { Title = TextOf(template.Title), Text = TextOf(template.Text) };
        return ToTemplate(await _caller.CallAsync(token => _client.AdminFeedbackTemplatesSaveAsync(IdOf(template.Id), request, token), cancel).ConfigureAwait(false));
    }

    /// <summary>
    /// The removal has no result, so the lambda returns true only to fit CallAsync's generic
    /// signature. The resulting task is exposed as a plain Task.
    /// </summary>
    public Task DeleteTemplateAsync(Guid id, CancellationToken cancel) => _caller.CallAsync(async token =>
    {
        await _client.AdminFeedbackTemplatesRemoveAsync(IdOf(id), token).ConfigureAwait(false);
        return true;
    }, cancel);

    /// <summary>
    /// Assignee and DuplicateOf are three-way. A null wrapper leaves the field unset; a wrapper
    /// holding a value sets the id; a wrapper holding null puts the key with a null value into
    /// AdditionalProperties to express clearing.
    /// </summary>
    private static TriageFeedbackRequestDto TriageRequestOf(TriageChange change)
    {
        var request = new TriageFeedbackRequestDto
        {
            Status = change.Status is { } status ? InboxCodes.Of(status) : null,
            StatusNote = change.StatusNote,
            Tags = change.Tags?.ToList(),
        };
        // When a status is given without a note, statusNote is added to AdditionalProperties with
        // a null value instead of being left unset.
        if (change.Status is not null && change.StatusNote is null) request.AdditionalProperties["statusNote"] = null;
        if (change.Assignee is { } assignee) { if (assignee.Value is { } accountId) request.AssigneeId = IdOf(accountId); else request.AdditionalProperties["assigneeId"] = null; }
        if (change.DuplicateOf is { } duplicate) { if (duplicate.Value is { } issueId) request.DuplicateOf = IdOf(issueId); else request.AdditionalProperties["duplicateOf"] = null; }
        return request;
    }

    /// <summary>
    /// Parses a URL query string into a case-sensitive map of unescaped keys and values.
    /// </summary>
    private static Dictionary<string, string> ParseQuery(string query)
    {
        var filters = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (string pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            int split = pair.IndexOf('=', StringComparison.Ordinal);
            // Pairs with no '=' or with an empty key, such as "flag" or "=x", are skipped. "a="
            // keeps an empty value, and a repeated key keeps its last value.
            if (split <= 0) continue;
            filters[Uri.UnescapeDataString(pair[..split])] = Uri.UnescapeDataString(pair[(split + 1)..]);
        }
        return filters;
    }

    /// <summary>
    /// The line carries only the linked issue's number, and unknown type or status codes map to
    /// null through the helpers.
    /// </summary>
    private static TeamFeedbackLine ToLine(TeamFeedbackLineDto line) => new(
        line.Id, KindOf(line.Type), line.Summary, InboxCodes.StatusOf(line.Status),
        [.. line.Tags], GuidOf(line.AssigneeId), GuidOf(line.AccountId), line.GameVersion,
        line.Os, line.ImageCount, line.UnreadComments, line.CreatedAt, line.UpdatedAt,
        line.GithubIssue?.Number);

    /// <summary>
    /// The sender account id is set only when Sender.Kind is Account. A null HasReplyEmail counts
    /// as false, and technical data and place are kept as JSON text.
    /// </summary>
    private static TeamFeedback ToFeedback(TeamFeedbackDto feedback) => new(
        feedback.Id, KindOf(feedback.Type), feedback.Summary, feedback.Description, InboxCodes.StatusOf(feedback.Status),
        feedback.StatusNote, PlayerStatusOf(feedback.PlayerStatus), [.. feedback.Tags], GuidOf(feedback.AssigneeId),
        GuidOf(feedback.DuplicateOf), feedback.Sender.Kind != TeamFeedbackSenderDtoKind.Account ? null : GuidOf(feedback.Sender.AccountId),
        feedback.Sender.HasReplyEmail == true, feedback.CreatedAt, feedback.UpdatedAt, JsonOf(feedback.TechnicalData), JsonOf(feedback.Place),
        [.. feedback.Logs.Lines], [.. feedback.Logs.RecentErrors],
        [.. feedback.Images.Select(image => new FeedbackImageInfo(image.Position, image.Format, image.Width, image.Height, image.SizeBytes))],
        [.. feedback.Timeline.Select(ToEvent)]);

    /// <summary>
    /// Any timeline kind other than the three listed becomes "unknown".
    /// </summary>
    private static TeamFeedbackEvent ToEvent(TeamTimelineEntryDto entry) => new(
        entry.Kind switch
        {
            TeamTimelineEntryDtoKind.StatusChanged => "status_changed",
            TeamTimelineEntryDtoKind.Reply => "reply",
            TeamTimelineEntryDtoKind.Comment => "comment",
            _ => "unknown",
        }, entry.At, InboxCodes.StatusOf(entry.Status), entry.Note, entry.Text, GuidOf(entry.StaffAccountId));

    /// <summary>
    /// Any status other than "created" or "failed" maps to Pending, including null. An issue URL
    /// that is missing or not absolute becomes null.
    /// </summary>
    private static IssueRequest ToIssue(GithubIssueStateDto issue) => new(
        issue.Status switch { "created" => IssueStatus.Created, "failed" => IssueStatus.Failed, _ => IssueStatus.Pending },
        issue.Title, issue.Body, issue.IssueNumber,
        Uri.TryCreate(issue.IssueUrl, UriKind.Absolute, out Uri? url) ? url : null, issue.Failure);

    /// <summary>
    /// Only the "en" and "pt-BR" texts are carried over.
    /// </summary>
    private static ReplyTemplate ToTemplate(ReplyTemplateDto template) => new(template.Id,
        new Dictionary<string, string> { ["en"] = template.Title.En, ["pt-BR"] = template.Title.PtBR },
        new Dictionary<string, string> { ["en"] = template.Text.En, ["pt-BR"] = template.Text.PtBR });

    private static ReplyTemplateTextDto TextOf(IReadOnlyDictionary<string, string> texts) => new()
    {
        En = texts.GetValueOrDefault("en", string.Empty),
        PtBR = texts.GetValueOrDefault("pt-BR", string.Empty),
    };

    /// <summary>
    /// A JsonElement keeps its raw text exactly as received. Any other value is serialized.
    /// </summary>
    private static string? JsonOf(object value) => value is JsonElement element ? element.GetRawText() : JsonSerializer.Serialize(value);
    /// <summary>
    /// Parsing ignores case. IsDefined rejects numeric strings such as "42", which TryParse would
    /// otherwise accept as an undefined enum value.
    /// </summary>
    private static FeedbackKind? KindOf(string code) => Enum.TryParse(code, true, out FeedbackKind kind) && Enum.IsDefined(kind) ? kind : null;
    /// <summary>
    /// Codes other than the three listed give null.
    /// </summary>
    private static FeedbackStatus? PlayerStatusOf(string code) => code switch
    {
        "received" => FeedbackStatus.Received,
        "in_analysis" => FeedbackStatus.InAnalysis,
        "resolved" => FeedbackStatus.Resolved,
        _ => null,
    };
    /// <summary>
    /// Null or malformed text gives null, because TryParse fails.
    /// </summary>
    private static Guid? GuidOf(string? text) => Guid.TryParse(text, CultureInfo.InvariantCulture, out Guid id) ? id : null;
    /// <summary>
    /// The "D" format gives the 32 hex digits with hyphens, for example
    /// 00000000-0000-0000-0000-000000000000.
    /// </summary>
    private static string IdOf(Guid id) => id.ToString("D", CultureInfo.InvariantCulture);
}
