using System;
using System.Collections.Generic;
using AlteTor.Universe;

namespace AlteTor.Stage;

/// <summary>
/// The jump network at range, drawn between the stars the Density API already
/// produced.
///
/// Input is the points and their galactic <c>(x, y, z)</c> and nothing else —
/// no namenet ids, no names, no tables. Output is index pairs with their
/// length, so a label service or a network reader can carry what it needs
/// without this crossing into the Density API's reserved names. Close up,
/// namenet links already come from <c>GraphLinks</c>; this is for the ranges
/// where a sector holds more stars than anyone would draw as text.
/// </summary>
public static class JumpLinks
{
    /// <summary>
    /// One jump's range in native units, light-years. Positions are
    /// galactic light-years; the constant goes through them whole.
    /// </summary>
    public const double BasicRangeLy = 9.0;

    /// <summary>
    /// Fade bounds in light-years of range covered. Native rather than a
    /// pixel size so the network spans changes with the range and nothing
    /// else — a fixed network drawn over a receding galaxy would encode a
    /// variation that is not in the data.
    /// </summary>
    public const double FadeFromLy = 12;

    public const double FadeToLy = 30;

    /// <summary>
    /// All pairs of stars at most a range apart, in no guaranteed order.
    /// Each pair appears once, lower index first.
    ///
    /// A uniform grid of cells one range across: a star can only reach stars
    /// in its own cell or the 26 around it, so the work is per occupied cell
    /// rather than all pairs. Densities of several hundred per cubic parsec
    /// make the all-pairs route quadratic in what one region yields.
    /// </summary>
    public static List<Link> Within(
        IReadOnlyList<GalaxyStar> stars,
        double rangeLy)
    {
        ArgumentNullException.ThrowIfNull(stars);
        // The range is also the grid cell size, so it must be positive for the floor divisions.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(rangeLy);

        var count = stars.Count;
        var links = new List<Link>();
        // Fewer than two stars gives an empty list, never null.
        if (count < 2)
        {
            return links;
        }

        // Stars sorted by packed cell key, so each cell's stars form one run.
        // Cells are packed at 21 bits each, counted from the lowest occupied
        // cell on every axis.
        var minX = long.MaxValue;
        var minY = long.MaxValue;
        var minZ = long.MaxValue;

        // Cell coordinates are offset by the lowest occupied cell so every packed coordinate is
        // non-negative. Keys stay distinct only while y and z span fewer than 2^21 = 2,097,152
        // cells.
        for (var i = 0; i < count; i++)
        {
            var star = stars[i];

            var (cx, cy, cz) = CellOf(star, rangeLy);
            minX = Math.Min(minX, cx);
            minY = Math.Min(minY, cy);
            minZ = Math.Min(minZ, cz);
        }

        var keys = new long[count];
        var order = new int[count];

        for (var i = 0; i < count; i++)
        {
            var star = stars[i];

            var (cx, cy, cz) = CellOf(star, rangeLy);
            var x = cx - minX;
            var y = cy - minY;
            var z = cz - minZ;

            keys[i] = Key(x, y, z);
            order[i] = i;
        }

        // Sorts order alongside keys, so order[k] is the caller's index of the k-th star in cell
        // order.
        Array.Sort(keys, order);

        // First entry of each occupied cell, so a neighbour's run is found
        // without a binary search per neighbour. Cells can hold thousands of
        // stars and all 27 neighbours are visited, so a search per cell here
        // is the difference the dive feels on large sectors.
        var cellStart = new Dictionary<long, int>(count / 4 + 1);

        for (var k = 0; k < count; k++)
        {
            // Keys are sorted, so a change from the previous key marks the first entry of a new
            // cell's run.
            if (k == 0 || keys[k] != keys[k - 1])
            {
                cellStart[keys[k]] = k;
            }
        }

        // Positions copied into arrays in sorted order so the hot loop reads
        // them contiguously.
        var sx = new double[count];
        var sy = new double[count];
        var sz = new double[count];

        for (var k = 0; k < count; k++)
        {
            var star = stars[order[k]];
            sx[k] = star.X;
            sy[k] = star.Y;
            sz[k] = star.Z;
        }

        // Comparing squared distances means Sqrt runs only for kept links. For example, a range of
        // 9 gives a limit of 81.
        var limit = rangeLy * rangeLy;

        for (var a = 0; a < count; a++)
        {
            var idx = order[a];
            var vx = sx[a];
            var vy = sy[a];
            var vz = sz[a];
            // Same flooring as CellOf, taken from the copied positions so it lands in the same
            // cell the key was built from.
            var cx = (long)Math.Floor(vx / rangeLy) - minX;
            var cy = (long)Math.Floor(vy / rangeLy) - minY;
            var cz = (long)Math.Floor(vz / rangeLy) - minZ;

            for (var dz = -1; dz <= 1; dz++)
            {
                for (var dy = -1; dy <= 1; dy++)
                    for (var dx = -1; dx <= 1; dx++)
                    {
                        var nx = cx + dx;
                        var ny = cy + dy;
                        var nz = cz + dz;

                        // Negative coordinates lie below the lowest occupied cell, where no star
                        // can be. Skipping them also keeps Key free of negative operands.
                        if (nx < 0 || ny < 0 || nz < 0)
                        {
                            continue;
                        }

                        var key = Key(nx, ny, nz);

                        if (!cellStart.TryGetValue(key, out var at))
                        {
                            continue;
                        }

                        // A cell's entries form one run, so the scan stops at
                        // the first entry past it.
                        for (var m = at; m < count && keys[m] == key; m++)
                        {
                            var other = order[m];

                            // Keeping only other > idx lists each pair once, lower caller index
                            // first, and never pairs a star with itself.
                            if (other <= idx)
                            {
                                continue;
                            }

                            var sdx = sx[m] - vx;
                            var sdy = sy[m] - vy;
                            var sdz = sz[m] - vz;
                            var distance2 = (sdx * sdx) + (sdy * sdy) + (sdz * sdz);

                            // Uses <=, so two stars exactly one range apart are linked.
                            if (distance2 <= limit)
                            {
                                links.Add(new Link(idx, other, Math.Sqrt(distance2)));
                            }
                        }
                    }
            }
        }

        return links;
    }

    /// <summary>
    /// Keeps only the <paramref name="budget"/> links with the smallest
    /// midpoint distance to a camera point, in its native coordinates.
    ///
    /// What the longest range needs when a sector draws hundreds of stars and
    /// a budget is all the reading can afford: the range is still uniform —
    /// every shown link spans at most it, and each one kept is nearer than
    /// any dropped, which is what the budget exists to protect. Draw order
    /// stays a caller's choice; the order passed in is the order kept.
    /// </summary>
    public static void KeepNearest(
        List<Link> links,
        IReadOnlyList<GalaxyStar> stars,
        Double3 pointLy,
        int budget)
    {
        ArgumentNullException.ThrowIfNull(links);
        ArgumentNullException.ThrowIfNull(stars);
        ArgumentOutOfRangeException.ThrowIfNegative(budget);

        // Already within budget, including equal to it: the list is left untouched.
        if (links.Count <= budget)
        {
            return;
        }

        // Also guards the cutoff read below, which would index sorted[-1] for a zero budget.
        if (budget == 0)
        {
            links.Clear();
            return;
        }

        // Cut at the budget-th smallest midpoint distance rather than sort
        // the links themselves, so the kept order is the caller's untouched.
        var distance2 = new double[links.Count];

        for (var i = 0; i < links.Count; i++)
        {
            var a = stars[links[i].A];
            var b = stars[links[i].B];
            var dx = (a.X + b.X) / 2 - pointLy.X;
            var dy = (a.Y + b.Y) / 2 - pointLy.Y;
            var dz = (a.Z + b.Z) / 2 - pointLy.Z;
            distance2[i] = (dx * dx) + (dy * dy) + (dz * dz);
        }

        var sorted = (double[])distance2.Clone();
        Array.Sort(sorted);
        // Example: distances 4, 1, 9, 1 with budget 2 sort to 1, 1, 4, 9, giving a cutoff of 1.
        // Both links at 1 are kept in their original order.
        var cutoff = sorted[budget - 1];

        // Ties at the cutoff are kept in their own order until the budget
        // runs out — a sector of stars does not land exactly one radius from
        // a point often, and when it does any of the tied links is as good.
        var kept = 0;

        // Stopping at the budget drops surplus ties, so among equal distances the earlier link in
        // the caller's order wins.
        for (var i = 0; i < links.Count && kept < budget; i++)
        {
            if (distance2[i] <= cutoff)
            {
                links[kept++] = links[i];
            }
        }

        // Kept links were compacted to the front, so only the tail is removed.
        links.RemoveRange(kept, links.Count - kept);
    }

    /// <summary>
    /// The full hand-off in one step: sort the star set by distance to the
    /// point, take links from the expanding prefix until <paramref
    /// name="budget"/> are inside <paramref name="rangeLy"/> of that point —
    /// comparing against the next star out, since a link can only span that
    /// far — and keep the nearest among what came back.
    ///
    /// Prefix by prefix rather than the whole set up front, because the links
    /// that matter when zoomed in are a few hundred around the point while a
    /// full pairing search over a sector's two thousand stars is tens of
    /// thousands — the dive sits between the two, and the prefix grows only
    /// while there are not yet links enough to fill the budget. Result
    /// indices refer to the caller's array.
    /// </summary>
    public static List<Link> Nearest(
        IReadOnlyList<GalaxyStar> stars,
        Double3 pointLy,
        double rangeLy,
        int budget)
    {
        ArgumentNullException.ThrowIfNull(stars);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(rangeLy);
        ArgumentOutOfRangeException.ThrowIfNegative(budget);

        var count = stars.Count;

        if (count == 0 || budget == 0)
        {
            return [];
        }

        // Each star's distance to the point. Sorting it with order makes order[i] the i-th nearest
        // star.
        var stranger = new double[count];
        var order = new int[count];

        for (var i = 0; i < count; i++)
        {
            var dx = stars[i].X - pointLy.X;
            var dy = stars[i].Y - pointLy.Y;
            var dz = stars[i].Z - pointLy.Z;
            stranger[i] = Math.Sqrt((dx * dx) + (dy * dy) + (dz * dz));
            order[i] = i;
        }

        Array.Sort(stranger, order);

        // The first prefix holds at least 1024 stars, or half the budget if that is larger, capped
        // at the star count. A budget of 4000 starts at 2000.
        var clouds = Math.Min(count, Math.Max(1024, budget / 2));

        // A link can only span as far as its farthest endpoint, so links
        // drawn from exactly the within-range stars are as complete as
        // links drawn from all of them. Where the prefix still holds
        // stranger stars at the range — the middle of the dive, once the
        // budgeted count needs more stars than the range holds — the answer
        // is final too, because every star inside the range is in the
        // prefix and the budget is filled by the nearer of them first.
        while (true)
        {
            var gathered = new GalaxyStar[clouds];

            for (var i = 0; i < clouds; i++)
            {
                gathered[i] = stars[order[i]];
            }

            // Within and KeepNearest see prefix positions, not caller indices. These are remapped
            // just before returning.
            var drawn = Within(gathered, rangeLy);
            KeepNearest(drawn, gathered, pointLy, budget);

            // How far a drawn link's own midpoint sits from the point.
            var farthest = 0d;

            foreach (var link in drawn)
            {
                var a = gathered[link.A];
                var b = gathered[link.B];
                var dx = (a.X + b.X) / 2 - pointLy.X;
                var dy = (a.Y + b.Y) / 2 - pointLy.Y;
                var dz = (a.Z + b.Z) / 2 - pointLy.Z;
                farthest = Math.Max(farthest, Math.Sqrt((dx * dx) + (dy * dy) + (dz * dz)));
            }

            // The prefix already holds every star, so growing it cannot add anything.
            var detached = clouds == count;
            // A kept link's endpoints lie within its midpoint distance plus half a range of the
            // point. The answer stops here once that reach fits inside the farthest prefix star.
            // Example: a farthest midpoint of 20 with range 9 needs the prefix to reach 24.5.
            var final = drawn.Count >= budget
                && farthest + (rangeLy / 2) <= stranger[clouds - 1];

            if (!detached && !final)
            {
                // Doubling reaches the whole set in about log2(count / start) rounds, at which
                // point detached ends the loop.
                clouds = Math.Min(count, clouds * 2);
                continue;
            }

            // The prefix positions become original positions.
            for (var i = 0; i < drawn.Count; i++)
            {
                var link = drawn[i];
                var a = order[link.A];
                var b = order[link.B];
                // Prefix order differs from caller order, so Min and Max restore lower-index-first
                // after remapping.
                drawn[i] = new Link(Math.Min(a, b), Math.Max(a, b), link.LengthLy);
            }

            return drawn;
        }
    }

    /// <summary>
    /// x takes bits 42 and up, y bits 21–41, and z bits 0–20.
    /// </summary>
    private static long Key(long x, long y, long z) =>
        (x << (21 * 2)) | (y << 21) | z;

    /// <summary>
    /// Grid cells by flooring, not truncation: a star just below zero on an
    /// axis belongs to cell -1, and a truncating cast would fold it into
    /// cell 0 as if it sat on top of the one at zero.
    /// </summary>
    private static (long X, long Y, long Z) CellOf(in GalaxyStar star, double size) =>
        ((long)Math.Floor(star.X / size),
            (long)Math.Floor(star.Y / size),
            (long)Math.Floor(star.Z / size));

    /// <summary>
    /// Two stars and the distance between them, in native light-years.
    /// </summary>
    public readonly record struct Link(int A, int B, double LengthLy);
}
