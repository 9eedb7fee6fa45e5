namespace AlteTor.Api.Feedback;

/// <summary>
/// Received is zero, so a default status reads as received.
/// New, Read and Closed are the realtime event's words, Review and Done the status badge's, for the same three.
/// </summary>
public enum FeedbackStatus
{
    Received, InAnalysis, Resolved,
    New = Received, Read = InAnalysis, Closed = Resolved, Review = InAnalysis, Done = Resolved,
}
