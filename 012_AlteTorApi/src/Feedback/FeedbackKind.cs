/*
 * Lists the seven kinds a feedback item can be filed under.
 */
namespace AlteTor.Api.Feedback;

public enum FeedbackKind { Problem, Suggestion, Balance, Text, Performance, Account, Other }
