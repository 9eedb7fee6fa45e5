/*
 * Immutable records shape staff-facing feedback data: list rows that carry internal fields such as
 * status, tags and assignee, a page pairing those rows with a cursor, and timeline events.
 */
using AlteTor.Api.Feedback;

namespace AlteTor.Api.Admin;

/// <summary>Rows the staff team rail shows — internal fields included (§15.6).</summary>
public sealed record TeamFeedbackLine(
		Guid Id,
		FeedbackKind? Kind,
		string Summary,
		InternalStatus? Status,
		IReadOnlyList<string> Tags,
		Guid? AssigneeId,
		Guid? AccountId,
		string? GameVersion,
		string? Os,
		int ImageCount,
		int UnreadComments,
		DateTimeOffset CreatedAt,
		DateTimeOffset UpdatedAt,
		int? IssueNumber);

/// <summary>
/// The cursor is a nullable Guid rather than a numeric offset, so a page can be returned with no
/// cursor at all.
/// </summary>
public sealed record TeamFeedbackPage(IReadOnlyList<TeamFeedbackLine> Items, Guid? NextCursor);

// Staff-only timeline rendering.
public sealed record TeamFeedbackEvent(
		string Kind,
		DateTimeOffset At,
		InternalStatus? Status,
		string? Note,
		string? Text,
		Guid? StaffAccountId);
