namespace AlteTor.App.Feedback;

/// <summary>
/// What was edited, as it goes out with the report: rows of bytes with the
/// width of <see cref="Size"/> * 4 bytes in each, laid top to bottom.
/// </summary>
public sealed record ShotImage(byte[] Rgba, PixelSize Size);
