namespace AlteTor.Session.Staff;

/// <summary>
/// What a moderation reason cites: feedback, a report already on file, or a support case.
/// </summary>
public enum StaffReasonLink
{
    /// <summary>Feedback.</summary>
    Feedback,

    /// <summary>A report already on file.</summary>
    Report,

    /// <summary>A support case.</summary>
    Case,
}
