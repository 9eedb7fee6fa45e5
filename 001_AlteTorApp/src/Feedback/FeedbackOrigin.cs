using System;
using System.Linq;

using AlteTor.Api.Feedback;
using AlteTor.Workspace;

namespace AlteTor.App.Feedback;

/// <summary>
/// How a feedback form was opened: plainly, after a crash, or from an error with its code.
/// </summary>
public sealed record FeedbackOrigin(bool AfterCrash = false, string? ErrorCode = null)
{
    /// <summary>
    /// Record equality makes any origin with default values equal None.
    /// </summary>
    public static FeedbackOrigin None { get; } = new();

    public static FeedbackOrigin Crash { get; } = new(AfterCrash: true);

    public static FeedbackOrigin ForError(string code)
    {
        // Any non-blank code is accepted here, unlike the address check, which also requires the
        // code format.
        ArgumentException.ThrowIfNullOrWhiteSpace(code);
        return new FeedbackOrigin(ErrorCode: code);
    }

    /// <summary>
    /// True for any plain origin, not only the None instance.
    /// </summary>
    public bool IsNone => !AfterCrash && ErrorCode is null;

    /// <summary>
    /// What a form opened from here is about: a crash or an error is a problem; a plain origin says nothing.
    /// </summary>
    public FeedbackKind? Kind => IsNone ? null : FeedbackKind.Problem;
}
