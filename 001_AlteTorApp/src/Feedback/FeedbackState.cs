using AlteTor.Api.Feedback;
using AlteTor.Domain;

namespace AlteTor.App.Feedback;

/// <summary>Where the form is.</summary>
public enum FormStage
{
    /// <summary>Typing.</summary>
    Editing,
    /// <summary>Sending: collecting facts and encoding pictures, different work that looks the same from the panel.</summary>
    Preparing,
    /// <summary>
    /// Sending follows Preparing; a cancel ends in SendOutcome.Cancelled only while still
    /// preparing, so nothing was sent.
    /// </summary>
    Sending,
}

/// <summary>How one send ended, as the panel needs to know it.</summary>
public enum SendOutcome
{
    /// <summary>
    /// Sent, Queued, RateLimited and Refused mirror FeedbackNoticeKind; Cancelled has no notice to
    /// show.
    /// </summary>
    Sent,
    Queued,
    RateLimited,
    Refused,
    /// <summary>The user cancelled during preparation — nothing was sent.</summary>
    Cancelled,
    /// <summary>Preparing failed; the form keeps the draft.</summary>
    Failed,
    /// <summary>The upload was stopped before it finished; the form keeps the draft.</summary>
    Interrupted,
}

/// <summary>What a notice after sending reports.</summary>
public enum FeedbackNoticeKind { Sent, Queued, RateLimited, Refused }

/// <summary>One notice after sending: its kind, the feedback it is about, the refusal's code, and when a rate
/// limit ends.</summary>
public sealed record FeedbackNotice(
    FeedbackNoticeKind Kind, Guid? Id = null, string? ErrorCode = null, DateTimeOffset? Until = null);

/// <summary>Where the "my feedback" list is.</summary>
public enum MineLoad { Idle, Loading, Ready, Failed, SignedOut }

/// <summary>What the outbox shows a queued item as wanting.</summary>
public enum OutboxStatus { Waiting, Sending, RateLimited, NeedsAccount }

/// <summary>The tool used to edit a screenshot.</summary>
public enum ShotTool { Crop, Cover }
