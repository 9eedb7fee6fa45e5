/*
 * Bundles feedback text, its attached images and an anonymity flag.
 */
using System.Collections.Generic;

namespace AlteTor.Api.Feedback;
public sealed record FeedbackUpload(string Feedback, IReadOnlyList<FeedbackImageUpload> Images, bool Anonymous);
