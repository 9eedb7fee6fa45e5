
namespace AlteTor.Api.Admin;

/// <summary>
/// The full view of one feedback: the row itself, the other lines on it,
/// its issue request, and whether issues are on at all.
/// </summary>
public sealed record TeamFeedbackView(
    TeamFeedback Feedback,
    IReadOnlyList<TeamFeedbackLine> Others,
    IssueRequest Issue,
    bool IssuesOn);

/// <summary>
/// A triage change. A <c>null</c> field is left alone. <see cref="Assignee"/>
/// and <see cref="DuplicateOf"/> ride <see cref="Optional{T}"/>, whose
/// <see cref="Optional{T}.Value"/> tells clearing the field apart from
/// leaving it.
/// </summary>
public sealed record TriageChange(
    InternalStatus? Status,
    string? StatusNote,
    IReadOnlyList<string>? Tags,
    Optional<Guid>? Assignee,
    Optional<Guid>? DuplicateOf);

/// <summary>
/// A field with three states an ordinary nullable cannot say: absent
/// ("leave it alone" — the member is <c>null</c>), null (the nullable type's
/// own <c>null</c> — "clear it"), and a value.
/// </summary>
public readonly record struct Optional<T>(T? Value) where T : struct;

/// <summary>
/// A composed issue: whether it is a preview, its title, body and labels,
/// and the request it was composed for.
/// </summary>
public sealed record IssueAnswer(
    bool Preview,
    string Title,
    string Body,
    IReadOnlyList<string> Labels,
    IssueRequest Request);

/// <summary>
/// A reply template: its id, and its title and text by key.
/// </summary>
public sealed record ReplyTemplate(
    Guid Id,
    IReadOnlyDictionary<string, string> Title,
    IReadOnlyDictionary<string, string> Text);
