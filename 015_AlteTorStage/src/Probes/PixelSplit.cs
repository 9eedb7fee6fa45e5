namespace AlteTor.Stage.Probes;

/// <summary>
/// A frame's cost split into a fixed part and a part per megapixel, fitted by least
/// squares over steps of pixel count and milliseconds.
/// </summary>
public readonly record struct PixelSplit(double FixedMs, double MsPerMegapixel)
{
    public double PixelMs(double pixels) => MsPerMegapixel * pixels / 1e6;

    /// <returns>The fit, or <c>null</c> when fewer than two distinct pixel counts were stepped.</returns>
    public static PixelSplit? Fit(IReadOnlyList<(double Pixels, double Ms)> steps)
    {
        ArgumentNullException.ThrowIfNull(steps);

        // At least two distinct counts keep the denominator below nonzero.
        if (steps.Select(step => step.Pixels).Distinct().Count() < 2)
            return null;

        // Counts are taken in megapixels, so 1 Mpx at 5 ms and 2 Mpx at 7 ms fit a slope of 2 and
        // a fixed part of 3.
        double meanPixels = steps.Average(step => step.Pixels / 1e6);
        double meanMs = steps.Average(step => step.Ms);
        double slope = steps.Sum(step => (step.Pixels / 1e6 - meanPixels) * (step.Ms - meanMs))
            / steps.Sum(step => Math.Pow(step.Pixels / 1e6 - meanPixels, 2));

        return new PixelSplit(meanMs - slope * meanPixels, slope);
    }
}
