namespace AlteTor.Universe;

/// <summary>One generated star.</summary>
public readonly record struct GalaxyStar(
    string Code, int Number, double X, double Y, double Z,
    StarClass Class, GalaxyComponent Component);

/// <summary>One populated sector.</summary>
public sealed record Sector(
    SectorIndex Index, string Code, GalaxyComponent Component,
    IReadOnlyList<GalaxyStar> Stars);

/// <summary>The galaxy generator.</summary>
/// <remarks>
/// Everything a reader needs to verify a sector by hand is a formula: the
/// seed is <see cref="Fnv1a"/> over <c>"ar-sector:" + code</c>, the
/// arithmetic is IEEE-754 <c>double</c>, and nothing here reads arbitrary
/// elapsed time or random input.
/// </remarks>
public static class Galaxy
{
    /// <summary>The sector edge, in parsecs.</summary>
    public const double SectorSize = 64;

    /// <summary>The sector grid's origin corner, in parsecs.</summary>
    public const double SectorOriginX = -65_536;

    /// <summary>
    /// 256 sectors of 64 pc span y from −9,216 to 7,168. x and z each span 2,048 sectors, matching
    /// the density grid's ±65,536.
    /// </summary>
    public const double SectorOriginY = -9_216;

    public const double SectorOriginZ = -65_536;

    /// <summary>The prefix the sector seed hashes before the sector code.</summary>
    public const string SectorSeedPrefix = "ar-sector:";

    /// <summary>
    /// Four 16 pc subcells per side fill the 64 pc sector, giving 16³ = 4,096 pc³ per subcell.
    /// </summary>
    private const double Subcell = 16;
    private const int Subcells = 4;
    private const double SubcellVolume = 4_096;
    private const double NormalFrom = 8;
    private const int NormalDraws = 4;
    private const int BernoulliDraws = 16;
    /// <summary>
    /// Four normal draws plus sixteen Bernoulli draws. All twenty are taken for every subcell,
    /// whichever branch SubcellCount uses.
    /// </summary>
    private const int DrawsPerSubcell = 20;

    /// <summary>Spare draws taken after each star's position and class.</summary>
    private const int ReservedPerStar = 4;

    /// <summary>The sector holding (<paramref name="x"/>, <paramref name="y"/>,
    /// <paramref name="z"/>) in parsecs.</summary>
    /// <remarks>
    /// Positions outside the sector grid clamp to its edge sectors.
    /// </remarks>
    public static SectorIndex SectorOf(double x, double y, double z) => new(
        IndexOf(x, SectorOriginX, Codes.SectorsAcross),
        IndexOf(y, SectorOriginY, Codes.SectorLayers),
        IndexOf(z, SectorOriginZ, Codes.SectorsAcross));

    /// <summary>The sector's origin corner, in parsecs.</summary>
    public static Double3 CornerOf(SectorIndex index) => new(
        SectorOriginX + SectorSize * index.Sx,
        SectorOriginY + SectorSize * index.Sy,
        SectorOriginZ + SectorSize * index.Sz);

    /// <summary>The stars of a sector.</summary>
    /// <param name="table">The density grid the sector reads.</param>
    /// <param name="index">The sector to generate.</param>
    /// <returns>The stars in generation order.</returns>
    public static Sector Generate(DensityTable table, SectorIndex index)
    {
        ArgumentNullException.ThrowIfNull(table);
        string code = Codes.SectorCode(index);
        Double3 corner = CornerOf(index);
        // Every star in the sector takes the component at the sector's
        // origin corner.
        GalaxyComponent component = table.ComponentAt(corner.X, corner.Z);
        // The seed depends only on the code, so a sector regenerates identically; changing the
        // prefix or the code format changes every sector.
        var random = new Mulberry32(Fnv1a.Hash32(SectorSeedPrefix + code));
        Span<double> u = stackalloc double[DrawsPerSubcell];
        var stars = new List<GalaxyStar>();
        for (int b = 0; b < Subcells; b++) // y slowest, x fastest inside
            for (int a = 0; a < Subcells; a++)
                for (int c = 0; c < Subcells; c++)
                {
                    double x = corner.X + Subcell * c;
                    double y = corner.Y + Subcell * b;
                    double z = corner.Z + Subcell * a;
                    // Density is sampled once at the subcell centre, half a subcell in, and
                    // multiplied by the volume to give the expected star count.
                    double lambda = table.DensityAt(x + 8, y + 8, z + 8) * SubcellVolume;
                    for (int j = 0; j < DrawsPerSubcell; j++)
                        u[j] = random.Next();
                    int count = SubcellCount(lambda, u);
                    for (int j = 0; j < count; j++)
                    {
                        double px = x + Subcell * random.Next();
                        double py = y + Subcell * random.Next();
                        double pz = z + Subcell * random.Next();
                        StarClass cls = StarClassOf(random.Next());
                        // Each star consumes exactly eight draws: three for position, one for
                        // class and four spare. Changing this count shifts every later star in the
                        // sector.
                        for (int k = 0; k < ReservedPerStar; k++)
                            random.Next(); // 4..7, spare
                        // Numbers start at 1 and follow loop order, so reordering the loops
                        // renumbers the stars.
                        int number = stars.Count + 1;
                        stars.Add(new GalaxyStar(
                            code + '-' + Codes.SystemNumber(number), number,
                            px, py, pz, cls, component));
                    }
                }
        return new Sector(index, code, component, stars.ToArray());
    }

    /// <summary>Picks the sector grid's cell for one coordinate.</summary>
    /// <remarks>Floors toward −∞ and clamps to the grid.</remarks>
    private static int IndexOf(double value, double origin, int count) =>
        (int)Math.Min(count - 1,
            Math.Max(0, Math.Floor((value - origin) / SectorSize)));

    /// <summary>Draws a subcell's star count from its expected count.</summary>
    /// <remarks>From <see cref="NormalFrom"/> up, a normal approximation from
    /// the sum of four uniforms, whose variance of ⅓ is scaled by
    /// <c>√(3λ)</c>; below it, sixteen Bernoulli trials at <c>λ / 16</c>.</remarks>
    private static int SubcellCount(double lambda, ReadOnlySpan<double> u)
    {
        // Worked example: λ = 12 with uniforms summing to 2 gives ⌊12.5⌋ = 12. A strongly negative
        // sum clamps to 0, and the +0.5 rounds to nearest.
        if (lambda >= NormalFrom)
            return (int)Math.Max(0d, Math.Floor(lambda +
                (u[0] + u[1] + u[2] + u[3] - 2) * Math.Sqrt(3 * lambda) + 0.5));
        // Subcell is 16, the same as the Bernoulli trial count, so the expected count 16·p is λ.
        // Below 8, p stays under ½, and the count never exceeds 16.
        double p = lambda / Subcell;
        int count = 0;
        // Starts past the four normal draws, reading u[4] through u[19].
        for (int i = NormalDraws; i < DrawsPerSubcell; i++)
            if (u[i] < p) count++;
        return count;
    }

    /// <summary>The class a uniform draw in <c>0..1</c> picks: OB 0.7 %, G
    /// 10.5 %, K 12.5 %, and M the rest.</summary>
    private static StarClass StarClassOf(double u) =>
        u < 0.007 ? StarClass.OB
        : u < 0.112 ? StarClass.G
        : u < 0.237 ? StarClass.K
        : StarClass.M;
}
