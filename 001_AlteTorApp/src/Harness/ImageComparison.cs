namespace AlteTor.App.Harness;
/// <summary>
/// Tooling that puts two captures side by side: every pixel that differs is
/// painted magenta on a faded copy of the new capture, so a review shows, in one
/// glance, exactly what moved.
/// </summary>
public static class ImageComparison
{
    /// <summary>The marker for a pixel that differs beyond tolerance.</summary>
    public static readonly Pixel OffMark = new Pixel(255, 0, 255, 255);
    /// <summary>The marker for a pixel that differs, but within tolerance.</summary>
    public static readonly Pixel NearMark = new Pixel(255, 176, 0, 255);
    /// <summary>The marker for masked-out content.</summary>
    public static readonly Pixel MaskMark = new Pixel(40, 60, 140, 255);
    /// <summary>
    /// Compares <paramref name="capture"/> against <paramref name="golden"/>. A
    /// different size is its own verdict: there is nothing sensible to overlay.
    /// <paramref name="masks"/> are areas whose content is nondeterministic (a
    /// moving starfield) and so are excluded from both the count and the picture.
    /// </summary>
    public static ImageDifference Compare(
        PixelImage capture,
        PixelImage golden,
        GoldenTolerance tolerance,
        IReadOnlyList<PixelRect>? masks = null)
    {
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(golden);
        ArgumentNullException.ThrowIfNull(tolerance);
        // Sizes must match before any pixel is read, since one offset is used for both images. A
        // mismatch fails with nothing counted and no overlay.
        if (capture.Width != golden.Width || capture.Height != golden.Height)
        {
            return new ImageDifference(
                SameSize: false, Compared: 0, OffPixels: 0,
                MaxDelta: 0, MeanDelta: 0, Passed: false, Diff: null);
        }
        var a = capture.Rgba;
        var b = golden.Rgba;
        var output = new byte[a.Length];
        long compared = 0;
        long off = 0;
        // Summed as long because millions of pixels at up to 255 each would pass the int range.
        long delta = 0;
        int worst = 0;
        for (var y = 0; y < capture.Height; y++)
        {
            for (var x = 0; x < capture.Width; x++)
            {
                // Four bytes per pixel, row by row: at width 10, pixel (2, 1) starts at byte 48.
                var at = (y * capture.Width + x) * 4;
                // Masked pixels are painted and skipped before any delta is taken, so they never
                // reach the count, the mean or the worst value.
                if (Masked(masks, x, y))
                {
                    Put(output, at, MaskMark);
                    continue;
                }
                // This is the largest of the four channel gaps, from 0 to 255. For example,
                // (10,20,30,255) against (12,20,25,255) gives 5.
                var channelDelta = Math.Max(
                    Math.Max(Math.Abs(a[at] - b[at]), Math.Abs(a[at + 1] - b[at + 1])),
                    Math.Max(Math.Abs(a[at + 2] - b[at + 2]), Math.Abs(a[at + 3] - b[at + 3])));
                compared++;
                delta += channelDelta;
                worst = Math.Max(worst, channelDelta);
                // The test is strictly greater, so a delta equal to ChannelLevels is near, not
                // off.
                if (channelDelta > tolerance.ChannelLevels)
                {
                    off++;
                    Put(output, at, OffMark);
                }
                else if (channelDelta > 0)
                {
                    Put(output, at, NearMark);
                }
                else
                {
                    // Unmoved content is faded, not erased: the picture still
                    // reads as the screen it came from.
                    var luma = (byte)((a[at] * 54 + a[at + 1] * 183 + a[at + 2] * 19) >> 10);
                    // The weights sum to 256 and the shift divides by 1024, so white (255,255,255)
                    // fades to 63. Alpha is forced opaque.
                    Put(output, at, new Pixel(luma, luma, luma, 255));
                }
            }
        }
        // With every pixel masked nothing was compared, so the mean and share fall to 0 instead of
        // dividing by zero.
        var meanDelta = compared == 0 ? 0d : (double)delta / compared;
        var offShare = compared == 0 ? 0d : (double)off / compared;
        // The limit itself passes: 5 off out of 1000 compared is a share of 0.005, which passes at
        // a MaxOffShare of 0.005.
        return new ImageDifference(
            SameSize: true,
            Compared: compared,
            OffPixels: off,
            MaxDelta: worst,
            MeanDelta: meanDelta,
            Passed: offShare <= tolerance.MaxOffShare,
            Diff: new PixelImage(capture.Width, capture.Height, output));
    }
    private static bool Masked(IReadOnlyList<PixelRect>? masks, int x, int y)
    {
        if (masks is null)
        {
            return false;
        }
        foreach (var m in masks)
        {
            if (m.Contains(x, y))
            {
                return true;
            }
        }
        return false;
    }
    private static void Put(byte[] rgba, int i, Pixel pixel)
    {
        rgba[i] = pixel.R;
        rgba[i + 1] = pixel.G;
        rgba[i + 2] = pixel.B;
        rgba[i + 3] = pixel.A;
    }
}
/// <param name="SameSize">False when the two captures cannot be compared at all.</param>
/// <param name="Compared">Pixels actually compared, i.e. not masked.</param>
/// <param name="OffPixels">Of those, how many differ beyond tolerance.</param>
/// <param name="MaxDelta">The single worst channel difference found.</param>
/// <param name="MeanDelta">The mean channel difference over compared pixels.</param>
/// <param name="Passed">True when the off share is within tolerance.</param>
/// <param name="Diff">The overlay, or null when the sizes differ.</param>
public sealed record ImageDifference(
    bool SameSize,
    long Compared,
    long OffPixels,
    int MaxDelta,
    double MeanDelta,
    bool Passed,
    PixelImage? Diff)
{
    /// <summary>The share of compared pixels that are off.</summary>
    public double OffShare => Compared == 0 ? 0d : (double)OffPixels / Compared;
}
