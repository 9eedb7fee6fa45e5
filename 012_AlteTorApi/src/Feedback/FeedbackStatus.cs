/*
 * Lists three feedback statuses: received, in analysis and resolved.
 */
namespace AlteTor.Api.Feedback;

public enum FeedbackStatus { Received, InAnalysis, Resolved }
