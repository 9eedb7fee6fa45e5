/*
 * Immutable shape for one image attached to a feedback upload.
 */
namespace AlteTor.Api.Feedback;
public sealed record FeedbackImageUpload(byte[] Data, FeedbackImageFormat Format);
