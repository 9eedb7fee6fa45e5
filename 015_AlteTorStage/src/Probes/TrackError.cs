namespace AlteTor.Stage.Probes;

/// <summary>The follow-the-station test: how far a ship's track strayed once the station's drift is taken out.</summary>
public static class TrackError
{
    /// <summary>
    /// The largest distance, in world units, between the ship and where it should be after
    /// subtracting the mean offset between <paramref name="measured"/> and <paramref name="expected"/>.
    /// Zero means the ship's track along the way is the expected one, shifted.
    /// </summary>
    public static double Jitter(
        IReadOnlyList<(double X, double Y)> measured,
        IReadOnlyList<(double X, double Y)> expected)
    {
        ArgumentNullException.ThrowIfNull(measured);
        ArgumentNullException.ThrowIfNull(expected);
        // Mismatched lengths cannot be paired step by step, and an empty track would make the mean
        // below divide by zero.
        if (measured.Count != expected.Count || measured.Count == 0)
        {
            throw new ArgumentException("The tracks need the same, non-zero number of steps.");
        }

        // The mean offset removes any constant shift, such as the station's drift, so only wobble
        // around it counts.
        double bias_x = 0, bias_y = 0;
        for (int i = 0; i < measured.Count; i++)
        {
            bias_x += measured[i].X - expected[i].X;
            bias_y += measured[i].Y - expected[i].Y;
        }
        bias_x /= measured.Count;
        bias_y /= measured.Count;

        double worst = 0;
        for (int i = 0; i < measured.Count; i++)
        {
            double dx = measured[i].X - expected[i].X - bias_x;
            double dy = measured[i].Y - expected[i].Y - bias_y;
            // The worst single step counts, not the average. Example: offsets (1,0) and (3,0) give
            // a bias of (2,0), residuals of length 1 each, and a jitter of 1.
            worst = Math.Max(worst, Math.Sqrt((dx * dx) + (dy * dy)));
        }
        return worst;
    }
}
