namespace AlteTor.Stage.Probes;

/// <summary>
/// How different two frames of one camera are: not two renderings of the same thing, but one
/// before something moved and the next frame after it, which ought to show that thing differently.
/// </summary>
public readonly record struct FrameDifference(int Pixels, int Total, int LargestChannel)
{
    /// <summary>
    /// Empty frames count as no change rather than dividing by zero.
    /// </summary>
    public double Share => Total == 0 ? 0.0 : (double) Pixels / Total;

    /// <param name="captured">RGBA, 8 bits a channel.</param>
    /// <param name="reference">The frame to compare against, in the same layout.</param>
    public static FrameDifference Of(byte[] captured, byte[] reference, int tolerance)
    {
        ArgumentNullException.ThrowIfNull(captured);
        ArgumentNullException.ThrowIfNull(reference);
        // Each pixel must be four whole bytes, and both frames must hold the same pixels.
        if (captured.Length != reference.Length || captured.Length % 4 != 0)
            throw new ArgumentException("The frames differ in size or are not RGBA.", nameof(captured));
        int pixels = 0, largest = 0;
        for (int at = 0; at < captured.Length; at += 4)
        {
            int worst = 0;
            // Only red, green and blue are compared; alpha never counts toward a difference.
            for (int channel = 0; channel < 3; ++channel)
                worst = Math.Max(worst, Math.Abs(captured[at + channel] - reference[at + channel]));
            largest = Math.Max(largest, worst);
            // Strictly greater, so a difference equal to the tolerance is not counted. A negative
            // tolerance counts every pixel.
            if (worst > tolerance) ++pixels;
        }
        return new FrameDifference(pixels, captured.Length / 4, largest);
    }

    /// <summary>
    /// Where a frame moved its content toward: the centroid of the pixels that differ from the
    /// other by more than 64 in any colour channel, in pixels by column and row.
    /// <c>null</c> when nothing differs that much.
    /// </summary>
    public static (double X, double Y)? ChangedCentre(byte[] captured, byte[] reference, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(captured);
        ArgumentNullException.ThrowIfNull(reference);
        if (captured.Length != reference.Length || captured.Length != width * height * 4)
            throw new ArgumentException("The frames do not have this size.", nameof(captured));
        double x = 0.0, y = 0.0;
        int count = 0;
        for (int row = 0; row < height; ++row)
            for (int column = 0; column < width; ++column)
            {
                int at = (row * width + column) * 4;
                bool differs = false;
                // Stops at the first channel past 64, since one channel is enough.
                for (int channel = 0; channel < 3 && !differs; ++channel)
                    differs = Math.Abs(captured[at + channel] - reference[at + channel]) > 64;
                if (differs)
                {
                    // Pixel centres are used, so a single changed pixel at column 3, row 2 yields
                    // (3.5, 2.5).
                    x += column + 0.5;
                    y += row + 0.5;
                    ++count;
                }
            }
        // No pixel passed the threshold, so there is no centre to report.
        return count == 0 ? null : (x / count, y / count);
    }

    /// <param name="share">The change expected, as a fraction of the frame's pixels.</param>
    public bool Matches(double share) => Share <= share;
}
