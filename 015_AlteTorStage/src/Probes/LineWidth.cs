namespace AlteTor.Stage.Probes;

/// <summary>
/// How wide a contour line the final image holds, measured from the pixels rather than
/// from the call sites.
///
/// Each column of an added texture is a one-dimensional profile across the lines, whose
/// width is read at half of the column's peak, interpolated between the texels either
/// side of each crossing.
/// </summary>
public static class LineWidth
{
    /// <summary>
    /// The stroke's own level: a column whose peak stays below it holds no line.
    /// </summary>
    public const float Faintest = 0.02f;

    /// <returns>
    /// The median line width across the image's columns, in pixels, corrected for the
    /// line's slope between neighbouring columns, or <c>null</c> when no column crossed
    /// the stroke at all.
    /// </returns>
    public static double? Across(float[] added, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(added);

        // The length must match exactly, so every column read in Column stays inside the array.
        if (added.Length != width * height)
            throw new ArgumentException("The image does not have this size.", nameof(added));

        var positions = new double?[width];
        var widths = new double[width];

        for (int x = 0; x < width; x++)
        {
            if (Column(added, width, height, x) is { } line)
            {
                positions[x] = line.Position;
                widths[x] = line.Width;
            }
        }

        var estimates = new List<double>();

        // Each estimate needs the columns two to either side. Images narrower than five columns
        // therefore always return null.
        for (int x = 2; x < width - 2; x++)
        {
            if (positions[x] == null || positions[x - 2] is not { } up || positions[x + 2] is not { } down)
                continue;

            // The line's slope over the four columns around this one.
            var slope = (down - up) / 4;

            // A line with slope s spans sqrt(1 + s*s) times its perpendicular width along a
            // column. For example, slope 1 and a column width of 2.83 give 2.0.
            estimates.Add(widths[x] / Math.Sqrt(1 + slope * slope));
        }

        if (estimates.Count == 0)
            return null;

        estimates.Sort();
        // With an even count this takes the upper of the two middle values: four estimates give
        // index 2.
        return estimates[estimates.Count / 2];
    }

    private static (double Position, double Width)? Column(float[] added, int width, int height, int x)
    {
        // Rows outside the image read as zero, below any half-peak, so the walks below always stop
        // at the edges.
        float At(int y) => y >= 0 && y < height ? added[y * width + x] : 0f;

        int peak = 0;

        // The strict comparison keeps the topmost row among equal peaks, and only the brightest
        // line in a column is measured.
        for (int y = 1; y < height; y++)
        {
            if (At(y) > At(peak))
                peak = y;
        }

        var ridge = At(peak);

        if (ridge < Faintest)
            return null;

        var half = ridge / 2;
        int low = peak;

        while (At(low - 1) >= half)
            low--;

        int high = peak;

        while (At(high + 1) >= half)
            high++;

        // At(low - 1) < half <= At(low), so the divisor is positive. For example, 0.2 and 0.8 with
        // half 0.5 put the crossing halfway, at low - 0.5.
        float start = low - 1 + (half - At(low - 1)) / (At(low) - At(low - 1));
        float end = high + (At(high) - half) / (At(high) - At(high + 1));

        return ((start + end) / 2, end - start);
    }
}
