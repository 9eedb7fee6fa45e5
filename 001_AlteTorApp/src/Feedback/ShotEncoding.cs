using AlteTor.Api.Feedback;

namespace AlteTor.App.Feedback;

/// <summary>One step on the encode ladder.</summary>
public readonly record struct EncodeStep(FeedbackImageFormat Format, double Quality, double Scale);

/// <summary>
/// The encoding ladder. The first step whose output fits in 5 MiB wins; when a
/// shot exceeds 33,177,600 px the whole ladder is scaled so that its area lands
/// on that ceiling.
/// </summary>
public static class ShotEncoding
{
    /// <summary>
    /// Encode takes the first step that fits, so the order runs from lossless PNG down to the
    /// smallest, lowest-quality JPEG.
    /// </summary>
    private static readonly EncodeStep[] Ladder =
    [
        new(FeedbackImageFormat.Png, 1.0, 1.0),
        new(FeedbackImageFormat.Jpeg, 0.9, 1.0),
        new(FeedbackImageFormat.Jpeg, 0.75, 1.0),
        new(FeedbackImageFormat.Jpeg, 0.6, 1.0),
        new(FeedbackImageFormat.Jpeg, 0.75, 0.75),
        new(FeedbackImageFormat.Jpeg, 0.75, 0.5),
        new(FeedbackImageFormat.Jpeg, 0.6, 0.35)
    ];

    public static IReadOnlyList<EncodeStep> Steps(PixelSize size)
    {
        // A square root scales the area by the ratio. For 8000x8000 (64,000,000 px), fit is 0.72,
        // giving 5760x5760 = 33,177,600 px.
        double fit = Area(size) > 33_177_600L
            ? Math.Sqrt(33_177_600d / Area(size))
            : 1.0;
        return [.. Ladder.Select(step => step with { Scale = step.Scale * fit })];
    }

    /// <summary>
    /// Never upscales, and each side stays at least 1 px.
    /// </summary>
    public static PixelSize Scaled(PixelSize size, double scale) =>
        scale >= 1.0
            ? size
            : new PixelSize(
                Math.Max(1, (int)Math.Floor(size.Width * scale)),
                Math.Max(1, (int)Math.Floor(size.Height * scale)));

    /// <summary>
    /// Widening to long before multiplying keeps large sizes from overflowing int.
    /// </summary>
    public static long Area(PixelSize size) => (long)size.Width * size.Height;

    /// <summary>
    /// Runs the ladder until an output fits, throwing when even the smallest
    /// step does not.
    /// </summary>
    public static FeedbackImageUpload Encode(PixelSize size, Func<EncodeStep, byte[]> encode)
    {
        ArgumentNullException.ThrowIfNull(encode);
        foreach (var step in Steps(size))
        {
            byte[] bytes = encode(step);
            // The limit is inclusive, so exactly 5,242,880 bytes still fits.
            if (bytes.Length <= 5 * 1024 * 1024)
            {
                return new FeedbackImageUpload(bytes, step.Format);
            }
        }
        throw new InvalidOperationException("The image does not fit in 5 MiB at any step.");
    }
}
