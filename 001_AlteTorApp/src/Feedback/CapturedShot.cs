namespace AlteTor.App.Feedback;

/// <summary>A captured frame, PNG-encoded.</summary>
/// <param name="Size">The frame's dimensions in pixels.</param>
/// <param name="Png">The frame, PNG-encoded.</param>
public sealed record CapturedShot(PixelSize Size, byte[] Png);
