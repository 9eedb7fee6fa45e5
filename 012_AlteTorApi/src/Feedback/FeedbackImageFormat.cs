/*
 * Lists the three picture formats for feedback: PNG, WebP and JPEG.
 */
namespace AlteTor.Api.Feedback;

public enum FeedbackImageFormat { Png, Webp, Jpeg }
