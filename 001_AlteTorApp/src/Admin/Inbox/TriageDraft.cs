using System.Text.RegularExpressions;
using AlteTor.Api.Admin;
using Codes = AlteTor.Api.Admin.InboxCodes;

namespace AlteTor.App.Admin.Inbox;

/// <summary>
/// The editable state of the one entry being triaged: deduplicated tags, a
/// trimmed note that is dropped when nothing changed, and one comparison
/// against what was last loaded that both the enable rule (Heavy) and the
/// send (Change) go through.
/// </summary>
public sealed partial record TriageDraft
{
    private readonly Snapshot _stored;

    public TriageDraft(
        Guid Id,
        InternalStatus? Status,
        string? Note,
        IReadOnlyList<string> Tags,
        Guid? Assignee,
        Guid? DuplicateOf)
    {
        this.Id = Id;
        this.Status = Status;
        this.Note = Note;
        this.Tags = Tags;
        this.Assignee = Assignee;
        this.DuplicateOf = DuplicateOf;

        // Captured once here. A with-expression copies this private field unchanged, so drafts
        // made by WithTags still compare against what was loaded. The note is stored trimmed but
        // may be empty, which StatusChanged treats as null.
        _stored = new Snapshot(Status, Note?.Trim(), Tags, Assignee, DuplicateOf);
    }

    public const int NoteMaxLength = 500;

    /// <summary>At most 10 tags, 32 characters each</summary>
    public const int MaxTags = 10;
    const int TagMaxLength = 32;

    public Guid Id { get; init; }

    /// <summary>null - leave the status alone</summary>
    public InternalStatus? Status { get; init; }

    public string? Note { get; init; }

    public IReadOnlyList<string> Tags { get; init; }

    public Guid? Assignee { get; init; }

    public Guid? DuplicateOf { get; init; }

    public static TriageDraft Of(TeamFeedback feedback)
    {
        ArgumentNullException.ThrowIfNull(feedback);
        return new TriageDraft(
            feedback.Id,
            feedback.Status,
            feedback.StatusNote,
            feedback.Tags,
            feedback.AssigneeId,
            feedback.DuplicateOf);
    }

    /// <summary>
    /// A new tag line parsed into the draft's tags: split on commas, trimmed,
    /// lower-cased, empties and duplicates removed - so the caps below count
    /// REAL tags, not "foo, foo, foo";
    /// over-long or illegal ones stay, so Issues() can name them instead of
    /// silently dropping what the user typed
    /// </summary>
    public TriageDraft WithTags(string typed)
    {
        ArgumentNullException.ThrowIfNull(typed);
        // Lower-casing runs before Distinct so case variants fold together: " Bug, bug ,,UI" gives
        // ["bug", "ui"].
        return this with { Tags = typed
            .Split(',')
            .Select(static tag => tag.Trim().ToLowerInvariant())
            .Where(static tag => tag.Length > 0)
            .Distinct()
            .ToList() };
    }

    /// <summary>
    /// Marking a duplicate whose original changed - the one destructive triage.
    /// </summary>
    public bool Heavy => Status == InternalStatus.Duplicate && DuplicateOf != Base.DuplicateOf;

    /// <summary>
    /// What stops the send - each answer maps to one localised sentence and
    /// the offending field, which the one alert shows together
    /// </summary>
    public IReadOnlyList<TriageIssue> Issues()
    {
        var issues = new List<TriageIssue>();

        // the note rules apply only to a set status that changed: code-gated
        // on StatusChanged, not Status, as assigning onto an entry carrying an
        // old note also writes that note.
        string? note = TrimmedNote;
        if (Status is { } status && StatusChanged)
        {
            switch (status)
            {
                // Fixed and WontFix cannot be set without a note, and a blank box counts as no
                // note.
                case InternalStatus.Fixed or InternalStatus.WontFix when note is null:
                    issues.Add(TriageIssue.NoteRequired);
                    break;
                // InboxCodes.Resolved decides which statuses may carry a note,
                // so a status it does not count as resolved saves no note
                case var unresolved when note is not null && !InboxCodes.Resolved(unresolved):
                    issues.Add(TriageIssue.NoteNotAllowed);
                    break;
                // The length is checked after trimming, and only when the earlier cases did not
                // match. An unresolved status with any note reports NoteNotAllowed, never
                // NoteTooLong.
                case var _ when note is not null && note.Length > NoteMaxLength:
                    issues.Add(TriageIssue.NoteTooLong);
                    break;
            }
        }

        // an oversized list, over-long tags and a chip that does not match the
        // rule: all three stay (WithTags never drops them), so the user sees
        // which tag is why the save will not go through
        switch (Tags)
        {
            case var t when t.Count > MaxTags:
                issues.Add(TriageIssue.TooManyTags);
                break;
            // Only reached when the count is within MaxTags, so at most one tag issue is reported.
            // A tag must start with a lowercase letter, another letter or a digit, and may then
            // also use ".", "_" or "-". For example, "v1.2" passes, while "-x" and "Bug" fail.
            case var t when t.Any(tag => tag.Length > TagMaxLength || !TagRule().IsMatch(tag)):
                issues.Add(TriageIssue.BadTag);
                break;
        }

        switch (Status)
        {
            case var duplicate when duplicate == InternalStatus.Duplicate:
                switch (DuplicateOf)
                {
                    case null:
                        issues.Add(TriageIssue.OriginalRequired);
                        break;
                    // An entry cannot be marked a duplicate of itself.
                    case var original when original == Id:
                        issues.Add(TriageIssue.OriginalIsItself);
                        break;
                }

                break;
        }

        return issues;
    }

    /// <summary>
    /// The one thing that reaches the server - the DIFFERENCE against what was
    /// last loaded. Status goes out only when it changed, so a tags-only or
    /// assignee-only save leaves the status, and the side effects of setting
    /// the same status again, alone. DuplicateOf goes out only while the
    /// status is Duplicate and the link changed. null when nothing changed.
    /// </summary>
    public TriageChange? Change()
    {
        Snapshot stored = Base;

        // SequenceEqual is order-sensitive, so reordering the same tags counts as a change.
        IReadOnlyList<string>? tags = Tags.SequenceEqual(stored.Tags) ? null : Tags;

        // A null Optional leaves the assignee alone. A present one carries the new value, which is
        // null when the assignee was removed.
        Optional<Guid>? assignee = Assignee != stored.Assignee
            ? new Optional<Guid>(Assignee) : null;

        // A link edited while the status is not Duplicate is not sent.
        Optional<Guid>? duplicateOf = Status is InternalStatus.Duplicate && DuplicateOf != stored.DuplicateOf
            ? new Optional<Guid>(DuplicateOf) : null;

        // Code-gated on StatusChanged, not Status against Base: re-saving a
        // resolved report with only the assignee changed would otherwise carry
        // the on-screen note along. Same present-decides shape as the tags and
        // assignee fields.
        InternalStatus? status = StatusChanged ? Status : null;

        // a save that changed NOTHING (same status, same note, same tags,
        // assignee and link) is NO operation
        if (status is null && tags is null && assignee is null && duplicateOf is null)
        {
            return null;
        }

        // The note travels only with a status, so a tags-only save never rewrites it.
        return new TriageChange(status, status is null ? null : TrimmedNote, tags, assignee, duplicateOf);
    }

    private Snapshot Base => _stored;

    /// <summary>
    /// Whether the status or the trimmed note differs from what was loaded.
    /// The note compares null-for-empty, so opening a resolved report and
    /// tapping its current status - whitespace in the note box either way -
    /// changes nothing.
    /// </summary>
    private bool StatusChanged => Status != Base.Status || (TrimmedNote ?? "") != (Base.Note is { Length: > 0 } b ? b : "");

    /// <summary>
    /// Trimmed free text, null when blank: saving ignores what nobody typed
    /// </summary>
    private string? TrimmedNote => Note?.Trim() is { Length: > 0 } s ? s : null;

    [GeneratedRegex(@"^[\p{Ll}\p{Lo}\p{N}][\p{Ll}\p{Lo}\p{N}._-]*$")]
    private static partial Regex TagRule();

    /// <summary>What was last loaded, compared field by field</summary>
    private sealed record Snapshot(
        InternalStatus? Status,
        string? Note,
        IReadOnlyList<string> Tags,
        Guid? Assignee,
        Guid? DuplicateOf);
}
