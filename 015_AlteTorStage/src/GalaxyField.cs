using System;
using System.Collections.Generic;
using AlteTor.Universe;

namespace AlteTor.Stage;

/// <summary>
/// The catalogue turned into something the galaxy level can draw: real stars, near the
/// eye, for as long as their budget is.
/// </summary>
/// <remarks>
/// The set is rebuilt only when the eye crosses into another sector or the budget
/// changes. It takes the up to twenty-seven sectors around the eye's own, nearest centre
/// first, and stops before one would add more stars than the budget holds.
/// </remarks>
public sealed class GalaxyField
{
    /// <summary>
    /// 24 bits allow up to 16,777,215 stars in one sector.
    /// </summary>
    private const int NumberBits = 24;
    private const long NumberMask = (1L << NumberBits) - 1;

    private readonly SectorCache cache;
    private SectorIndex? centre;
    private int budget;
    private readonly List<Sector> sectors = [];
    private readonly List<GalaxyStar> stars = [];

    public GalaxyField(SectorCache cache)
    {
        ArgumentNullException.ThrowIfNull(cache);
        this.cache = cache;
    }

    /// <summary>The sectors the current set is, nearest first.</summary>
    public IReadOnlyList<Sector> Sectors => sectors;

    /// <summary>Their stars' positions and classes, in the same order: a star's id is its sector's plus its 1-based index there.</summary>
    public IReadOnlyList<GalaxyStar> Stars => stars;

    /// <summary>The sector the current set is centred on; null before the first Update.</summary>
    public SectorIndex? Centre => centre;

    /// <summary>The cache's density table.</summary>
    public DensityTable Table => cache.Table;

    /// <summary>Whether a sector's cell exists at all - inside the cuboid.</summary>
    public static bool Exists(SectorIndex index) =>
        index.Sx is >= 0 and < Codes.SectorsAcross &&
        index.Sy is >= 0 and < Codes.SectorLayers &&
        index.Sz is >= 0 and < Codes.SectorsAcross;

    /// <summary>
    /// Re-centre the set at a point and fill it up to the budget.
    /// </summary>
    /// <remarks>
    /// Sectors go in nearest first, and stop before one would add more stars than the
    /// budget holds, so the global index space stays contiguous from 0. One sector is
    /// always taken, so the nearest sector is there even if that alone is over budget.
    /// </remarks>
    /// <returns>True if the set changed.</returns>
    public bool Update(Double3 focusLy, int starBudget)
    {
        SectorIndex index = Galaxy.SectorOf(focusLy.X, focusLy.Y, focusLy.Z);
        // Moving within one sector with the same budget costs nothing; only crossing a sector or
        // changing the budget rebuilds.
        if (centre == index && starBudget == budget)
            return false;

        centre = index;
        budget = starBudget;

        // 3 x 3 x 3 neighbours, the eye's own sector included.
        var candidates = new List<(double Distance, SectorIndex Index)>(27);
        for (int iy = -1; iy <= 1; iy++)
            for (int iz = -1; iz <= 1; iz++)
                for (int ix = -1; ix <= 1; ix++)
                {
                    var neighbour = new SectorIndex(index.Sx + ix, index.Sy + iy, index.Sz + iz);
                    // Neighbours outside the cuboid are dropped, so a corner sector gets as few as
                    // 8 candidates.
                    if (!Exists(neighbour))
                        continue;

                    // Distance to the sector's centre.
                    var corner = Galaxy.CornerOf(neighbour);
                    // The corner plus 32 light-years on each axis is taken as the sector's centre.
                    var sectorCentre = new Double3(corner.X + 32,
                                                   corner.Y + 32,
                                                   corner.Z + 32);
                    candidates.Add(((sectorCentre - focusLy).Length, neighbour));
                }
        // List.Sort is not stable, so sectors at equal distances may come out in either order.
        candidates.Sort((a, b) => a.Distance.CompareTo(b.Distance));

        // The whole neighbourhood stays cached while it is being read.
        cache.Keep(candidates.ConvertAll(candidate => candidate.Index));

        sectors.Clear();
        stars.Clear();
        foreach ((double _, SectorIndex candidateIndex) in candidates)
        {
            var sector = cache.Get(candidateIndex);
            // The first sector is always taken. The loop then stops at the first overflow instead
            // of skipping ahead. Budget 12000 with sectors of 5000, 6000 and 3000 takes two
            // (11000) and stops.
            if (sectors.Count > 0 && stars.Count + sector.Stars.Count > starBudget)
                break;

            sectors.Add(sector);
            stars.AddRange(sector.Stars);
        }
        // The cache is then narrowed to the sectors actually in the set.
        cache.Keep(sectors.ConvertAll(sector => sector.Index));
        return true;
    }

    /// <summary>The stable 64-bit identity of a system: its sector packed in and the index in it.</summary>
    /// <remarks>
    /// The index takes the low 24 bits; the sector's 11+8+11 bits sit above it.
    /// </remarks>
    public static long IdOf(in GalaxyStar star)
    {
        if (Codes.ParseSystemCode(star.Code) is not { } address)
            throw new ArgumentException(star.Code + " is not a system code.", nameof(star));

        return IdOf(address.Sector, address.Number);
    }

    /// <summary>The same identity from a sector and an index, 1-based.</summary>
    public static long IdOf(SectorIndex sector, long number)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(number, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(number, NumberMask);
        // The fields are packed as Sx << 19 | Sy << 11 | Sz, then shifted above the number. Sector
        // (1,2,3), star 5 gives 528387 << 24 | 5. The widths hold for the ranges Exists allows.
        long sectorBits = (((long)sector.Sx << 8) | sector.Sy) << 11 | sector.Sz;
        return (sectorBits << NumberBits) | number;
    }

    /// <summary>The sector half of an identity.</summary>
    public static SectorIndex SectorOf(long id)
    {
        // The shifts of 19 and 11 and the masks 255 and 2047 mirror the packing in IdOf.
        long sectorBits = id >> NumberBits;
        return new SectorIndex((int)(sectorBits >> 19),
                               (int)(sectorBits >> 11 & 255),
                               (int)(sectorBits & 2047));
    }

    /// <summary>The index half of an identity, 1-based.</summary>
    public static int NumberOf(long id) => (int)(id & NumberMask);

    /// <summary>The identity of the system a code names, or -1 if the code is not one or its sector does not hold it.</summary>
    public long IdOfCode(string code)
    {
        ArgumentNullException.ThrowIfNull(code);
        // Numbers too wide for 24 bits return -1 here, before IdOf would throw on them.
        if (Codes.ParseSystemCode(code) is not { } address || address.Number > NumberMask)
            return -1;

        Sector sector = cache.Get(address.Sector);
        // The number is 1-based, so it must be at most the sector's star count.
        return address.Number <= sector.Stars.Count ? IdOf(address.Sector, address.Number) : -1;
    }

    /// <summary>A star by identity; null if the id is no star this catalogue has.</summary>
    public GalaxyStar? Find(long id)
    {
        // IdOf never yields a negative id, since 54 bits at most are used.
        if (id < 0)
            return null;

        SectorIndex sectorIndex = SectorOf(id);
        if (!Exists(sectorIndex))
            return null;

        var sector = cache.Get(sectorIndex);
        int number = NumberOf(id);
        // Number 0 is never a star; 1 maps to the sector's first.
        return number is >= 1 && number <= sector.Stars.Count ? sector.Stars[number - 1] : null;
    }

    /// <summary>Distance between two stars, in light-years.</summary>
    public double DistanceLy(long a, long b)
    {
        GalaxyStar starA = Find(a) ?? throw new ArgumentException($"No star {a}.", nameof(a));
        GalaxyStar starB = Find(b) ?? throw new ArgumentException($"No star {b}.", nameof(b));
        return (PositionOf(starB) - PositionOf(starA)).Length;
    }

    /// <summary>Where a star is, in galaxy light-years.</summary>
    public static Double3 PositionOf(in GalaxyStar star) => new(star.X, star.Y, star.Z);

    /// <summary>A star's distance from the galaxy centre, in the plane, in light-years.</summary>
    public static double FromCentreLy(in GalaxyStar star) =>
        Math.Sqrt(star.X * star.X + star.Z * star.Z);
}
