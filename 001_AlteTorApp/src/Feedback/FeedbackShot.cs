namespace AlteTor.App.Feedback;

/// <summary>
/// A screenshot attached to one draft, together with the annotations drawn on it.
/// </summary>
/// <param name="Id">Identity of this attachment.</param>
/// <param name="Size">Size of the captured picture.</param>
/// <param name="Edits">Every mark drawn since the capture.</param>
public sealed record FeedbackShot(Guid Id, PixelSize Size, ShotEdits Edits);
