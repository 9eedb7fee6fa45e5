/*
 * Lists three feedback history events: status change, reply and comment.
 */
namespace AlteTor.Api.Feedback;

public enum FeedbackEventKind { StatusChanged, Reply, Comment }
