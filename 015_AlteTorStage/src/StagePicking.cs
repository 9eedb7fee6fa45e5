namespace AlteTor.Stage;

/// <summary>
/// One thing under the pointer, as the Stage sees it: a projected
/// position and radius and how the object sits on the depth axis.
/// </summary>
/// <remarks>
/// <c>Depth</c> is the z of the projected centre, which is all a flat
/// picture can know of whether one object is in front of another once
/// they overlap, the third way into the ordering, next to priority and
/// distance.
/// </remarks>
public readonly record struct PickCandidate(
    string Id, double X, double Y, double RadiusPx, int Priority, double Depth);

/// <summary>
/// Which object a click hits, among those close enough by eye to
/// stand for it.
/// </summary>
/// <remarks>
/// Pure, no <c>Scene</c> reads and no Godot, the unit tests pin what
/// picking decides without a renderer to ask.
/// </remarks>
public static class StagePicking
{
    /// <summary>
    /// How far past an object's projected edge a click still counts as
    /// having hit it, so a click just outside the visible disc still
    /// lands.
    /// </summary>
    public const double Slop = 10.0;

    /// <summary>
    /// What a click would reach, ordered by priority, then distance, then
    /// depth, so the list's first element is <see cref="Pick"/>'s answer
    /// and the rest are the other objects under the pointer.
    /// </summary>
    public static IReadOnlyList<PickCandidate> Under(
        IEnumerable<PickCandidate> candidates,
        double x, double y, double slop = Slop)
    {
        ArgumentNullException.ThrowIfNull(candidates);

        // The LINQ sort is stable, so on a full tie input order is kept, matching Pick, which
        // keeps the first of equal candidates.
        var under = new List<PickCandidate>();
        under.AddRange(
            from candidate in candidates
            let gap = Gap(candidate, x, y)
            where gap <= slop
            orderby candidate.Priority, gap, candidate.Depth
            select candidate);

        return under.AsReadOnly();
    }

    /// <summary>
    /// Gives the same answer as the first element of Under in one pass without sorting; null when
    /// nothing lies within slop.
    /// </summary>
    public static PickCandidate? Pick(
        IEnumerable<PickCandidate> candidates,
        double x, double y, double slop = Slop)
    {
        ArgumentNullException.ThrowIfNull(candidates);

        PickCandidate? best = null;
        var bestGap = 0.0;

        foreach (var candidate in candidates)
        {
            var gap = Gap(candidate, x, y);
            // Same inclusive bound as Under, so a gap exactly equal to slop still counts.
            if (gap > slop)
            {
                continue;
            }

            // Before returns false on a full tie, so the earliest such candidate stays best.
            if (best is not { } current || Before(candidate, gap, current, bestGap))
            {
                best = candidate;
                bestGap = gap;
            }
        }

        return best;
    }

    /// <summary>
    /// The tie-break <see cref="Pick"/> uses to decide whether a candidate
    /// beats the best one so far.
    /// </summary>
    // Priority first, then the distance to the point underneath, then
    // depth: where two objects are equally close under the pointer the
    // one in front of the other wins.
    private static bool Before(
        PickCandidate candidate, double gap, PickCandidate best, double bestGap)
    {
        if (candidate.Priority != best.Priority)
        {
            return candidate.Priority < best.Priority;
        }

        // Lower Priority wins first, then smaller gap, then lower Depth.
        return gap != bestGap ? gap < bestGap : candidate.Depth < best.Depth;
    }

    private static double Gap(PickCandidate candidate, double x, double y)
    {
        var dx = candidate.X - x;
        var dy = candidate.Y - y;
        // Distance from the disc's edge, zero anywhere inside it, so overlapping discs under the
        // click fall back to depth. A negative radius counts as zero. Example: centre (0,0),
        // radius 20, click at (25,0) gives gap 5.
        return Math.Max(0, Math.Sqrt(dx * dx + dy * dy) - Math.Max(0, candidate.RadiusPx));
    }
}
