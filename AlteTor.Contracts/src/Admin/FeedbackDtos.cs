/*
 * Shapes read and sent by the staff feedback calls: paged list lines, the full detail with logs,
 * images and timeline, triage changes, replies, issue requests and reply templates. The
 * serialization namespace is imported for the extension-data attribute that lets a triage request
 * carry properties beyond its declared fields.
 */
using System.Text.Json.Serialization;

namespace AlteTor.Contracts.Admin;

public enum TeamFeedbackSenderDtoKind { Account, Anonymous }

public enum TeamTimelineEntryDtoKind { StatusChanged, Reply, Comment }

public sealed class TeamFeedbackPageDto
{
    public ICollection<TeamFeedbackLineDto> Items { get; set; } = [];
    /// <summary>
    /// NextCursor is the same kind of string the list call's cursor argument takes.
    /// </summary>
    public string? NextCursor { get; set; }
}

public sealed class TeamFeedbackLineDto
{
    public Guid Id { get; set; }
    public string Type { get; set; } = "";
    public string Summary { get; set; } = "";
    public string Status { get; set; } = "";
    public ICollection<string> Tags { get; set; } = [];
    public string? AssigneeId { get; set; }
    public string? AccountId { get; set; }
    public string? GameVersion { get; set; }
    public string? Os { get; set; }
    /// <summary>
    /// Only counts appear on a list line; the detail view carries the images and the timeline
    /// themselves.
    /// </summary>
    public int ImageCount { get; set; }
    public int UnreadComments { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public TeamGithubIssueDto? GithubIssue { get; set; }
}

public sealed class TeamGithubIssueDto
{
    public int? Number { get; set; }
}

public sealed class TeamFeedbackDetailDto
{
    public TeamFeedbackDto Feedback { get; set; } = new();
    public ICollection<TeamFeedbackLineDto> Others { get; set; } = [];
    public GithubIssueStateDto? GithubIssue { get; set; }
    /// <summary>
    /// A plain flag beside the optional issue state, so a null GithubIssue alone does not say
    /// whether issues are switched on.
    /// </summary>
    public bool GithubIssuesOn { get; set; }
}

public sealed class TeamFeedbackDto
{
    public Guid Id { get; set; }
    public string Type { get; set; } = "";
    public string Summary { get; set; } = "";
    public string Description { get; set; } = "";
    public string Status { get; set; } = "";
    public string StatusNote { get; set; } = "";
    public string PlayerStatus { get; set; } = "";
    public ICollection<string> Tags { get; set; } = [];
    public string? AssigneeId { get; set; }
    /// <summary>
    /// DuplicateOf is a string reference, not a Guid like Id.
    /// </summary>
    public string? DuplicateOf { get; set; }
    public TeamFeedbackSenderDto Sender { get; set; } = new();
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }

    /// <summary>The facts the client sent, as sent; it reads as a <see cref="System.Text.Json.JsonElement"/>.</summary>
    public object TechnicalData { get; set; } = new();

    /// <summary>Where the client was, as sent; it reads as a <see cref="System.Text.Json.JsonElement"/>.</summary>
    public object Place { get; set; } = new();

    public TeamFeedbackLogsDto Logs { get; set; } = new();
    public ICollection<TeamFeedbackImageDto> Images { get; set; } = [];
    public ICollection<TeamTimelineEntryDto> Timeline { get; set; } = [];
}

public sealed class TeamFeedbackSenderDto
{
    public TeamFeedbackSenderDtoKind Kind { get; set; }
    public string? AccountId { get; set; }
    /// <summary>
    /// Nullable, so it can be absent as well as true or false.
    /// </summary>
    public bool? HasReplyEmail { get; set; }
}

public sealed class TeamFeedbackLogsDto
{
    public ICollection<string> Lines { get; set; } = [];
    public ICollection<string> RecentErrors { get; set; } = [];
}

public sealed class TeamFeedbackImageDto
{
    public int Position { get; set; }
    public string Format { get; set; } = "";
    public int Width { get; set; }
    public int Height { get; set; }
    public int SizeBytes { get; set; }
}

public sealed class TeamTimelineEntryDto
{
    public TeamTimelineEntryDtoKind Kind { get; set; }
    public DateTimeOffset At { get; set; }
    /// <summary>
    /// Status is always a string, while Note, Text and StaffAccountId are nullable; Kind sets
    /// status changes, replies and comments apart.
    /// </summary>
    public string Status { get; set; } = "";
    public string? Note { get; set; }
    public string? Text { get; set; }
    public string? StaffAccountId { get; set; }
}

/// <summary>A field left null is left as it is; an explicit null that clears one rides <see cref="AdditionalProperties"/>.</summary>
public sealed class TriageFeedbackRequestDto
{
    public string? Status { get; set; }
    public string? StatusNote { get; set; }
    public ICollection<string>? Tags { get; set; }
    public string? AssigneeId { get; set; }
    public string? DuplicateOf { get; set; }

    /// <summary>
    /// System.Text.Json writes each entry here as a property of the request object itself, beside
    /// the declared ones, and on reading gathers any unmatched property into it. Adding a field's
    /// JSON name with a null value here is how a clear is sent.
    /// </summary>
    [JsonExtensionData]
    public IDictionary<string, object?> AdditionalProperties { get; set; } = new Dictionary<string, object?>();
}

public sealed class FeedbackReplyRequestDto
{
    public string Text { get; set; } = "";
}

public sealed class FeedbackReplyResultDto
{
    public TeamFeedbackDto Feedback { get; set; } = new();
}

public sealed class GithubIssueRequestDto
{
    /// <summary>
    /// Either may be null in the issue request.
    /// </summary>
    public string? Title { get; set; }
    public string? Body { get; set; }
}

public sealed class GithubIssueAnswerDto
{
    public bool Preview { get; set; }
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    public ICollection<string> Labels { get; set; } = [];
    public GithubIssueStateDto? Request { get; set; }
}

public sealed class GithubIssueStateDto
{
    public string Status { get; set; } = "";
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    /// <summary>
    /// IssueNumber and IssueUrl are nullable, while Failure defaults to an empty string.
    /// </summary>
    public int? IssueNumber { get; set; }
    public string? IssueUrl { get; set; }
    public string Failure { get; set; } = "";
}

public sealed class ReplyTemplateListDto
{
    public ICollection<ReplyTemplateDto> Items { get; set; } = [];
}

public sealed class ReplyTemplateDto
{
    public Guid Id { get; set; }
    public ReplyTemplateTextDto Title { get; set; } = new();
    public ReplyTemplateTextDto Text { get; set; } = new();
}

public sealed class ReplyTemplateTextDto
{
    /// <summary>
    /// Each template text holds exactly two languages as fixed properties, so another language
    /// means another property here.
    /// </summary>
    public string En { get; set; } = "";
    public string PtBR { get; set; } = "";
}

/// <summary>
/// The request has no Id; the save call carries the id in its path instead.
/// </summary>
public sealed class ReplyTemplateRequestDto
{
    public ReplyTemplateTextDto Title { get; set; } = new();
    public ReplyTemplateTextDto Text { get; set; } = new();
}
