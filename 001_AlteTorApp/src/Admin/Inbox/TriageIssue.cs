namespace AlteTor.App.Admin.Inbox;

/// <summary>
/// Why a close is refused — names the first thing the commit uses, not a generic "check the fields" sweep.
/// </summary>
public enum TriageIssue
{
    /// <summary>
    /// A refusal carries one of these reasons, the first found, rather than a list of every failing
    /// field.
    /// </summary>
    NoteRequired,
    NoteNotAllowed,
    NoteTooLong,
    TooManyTags,
    BadTag,
    OriginalRequired,
    OriginalIsItself,
}
