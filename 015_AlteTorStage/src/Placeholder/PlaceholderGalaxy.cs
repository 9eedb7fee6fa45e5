/*
 * Generate fills the star array once and every other member only reads it. A star's component
 * comes from one draw, its position from Gaussian scatter about that component's shape, and its
 * class from a last draw. Height is stored in Y, so the plane is X–Z, which HomeStar relies on;
 * IndexOfCode gives the zero-based indices DistanceLy takes.
 */
using AlteTor.Universe;

namespace AlteTor.Stage.Placeholder;

/// <summary>
/// The placeholder galaxy: a seeded barred spiral of core bulge, bar, arm and halo stars.
///
/// Each star takes eight Mulberry32 draws, so the same seed reproduces the same galaxy.
/// </summary>
public sealed class PlaceholderGalaxy
{
    public const uint DefaultSeed = 42;
    public const int DefaultCount = 3000;
    public const double DiskRadius = 300;
    public const string CodePrefix = "AR-";

    /// <summary>
    /// In radians; the two arms start at this angle and its opposite, near the bar's ends.
    /// </summary>
    private const double BarAngle = 0.4363323129985824;
    private const double BarHalfLength = 95;
    private const double ArmStartRadius = 90;
    /// <summary>
    /// Arms follow radius = 90·e^(0.28·t), with t the angle turned past the arm's start.
    /// </summary>
    private const double ArmPitch = 0.28;

    private readonly GalaxyStar[] _stars;

    private PlaceholderGalaxy(GalaxyStar[] stars) => _stars = stars;

    public IReadOnlyList<GalaxyStar> Stars => _stars;

    public static PlaceholderGalaxy Generate(uint seed = DefaultSeed, int count = DefaultCount)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(count);

        var rng = new Mulberry32(seed);
        // Angle where an arm reaches the disk edge: ln(300/90)/0.28 ≈ 4.30 radians.
        var armEnd = Math.Log(DiskRadius / ArmStartRadius) / ArmPitch;
        var cosBar = Math.Cos(BarAngle);
        var sinBar = Math.Sin(BarAngle);
        var stars = new GalaxyStar[count];

        for (var i = 0; i < count; i++)
        {
            // All eight draws are taken whatever the branch, so each star uses a fixed slice of
            // the sequence.
            var select = rng.Next();
            var radialU = rng.Next();
            var azimuth = rng.Next();
            var heightA = rng.Next();
            var heightB = rng.Next();
            var along = rng.Next();
            var across = rng.Next();
            var classU = rng.Next();

            // Box–Muller: ringX and ringY are two unit Gaussians; 1 - u keeps the log finite when
            // a draw is zero.
            var thickness = Math.Sqrt(-2 * Math.Log(1 - radialU));
            var ringX = thickness * Math.Cos(2 * Math.PI * azimuth);
            var ringY = thickness * Math.Sin(2 * Math.PI * azimuth);
            var hz = Math.Sqrt(-2 * Math.Log(1 - heightA));
            // A third unit Gaussian, for height.
            var height = hz * Math.Cos(2 * Math.PI * heightB);
            double x, y, z;
            GalaxyComponent component;

            // Split: about 12% core, 20% bar, 53% arm, 15% outer disk.
            if (select < 0.12)
            {
                component = GalaxyComponent.Core;
                x = 30 * ringX;
                y = 30 * ringY;
                z = 10 * height;
            }
            else if (select < 0.32)
            {
                component = GalaxyComponent.Bar;
                // Along the bar from -95 to +95, then rotated by the bar angle.
                var ex = (2 * along - 1) * BarHalfLength;
                var ey = 14 * ringX;
                x = ex * cosBar - ey * sinBar;
                y = ex * sinBar + ey * cosBar;
                z = 7 * height;
            }
            else if (select < 0.85)
            {
                component = GalaxyComponent.Arm;
                var arm = across < 0.5 ? 0 : 1;
                var t = along * armEnd;
                // Example: along = 0.5 gives t ≈ 2.15, radius ≈ 164 and scatter 5 + 8.2 ≈ 13, so
                // arms widen outward.
                var radius = ArmStartRadius * Math.Exp(ArmPitch * t);
                var angle = BarAngle + arm * Math.PI + t;
                var fade = 5 + 0.05 * radius;
                x = radius * Math.Cos(angle) + fade * ringX;
                y = radius * Math.Sin(angle) + fade * ringY;
                z = 5 * height;
            }
            else
            {
                component = GalaxyComponent.Disk;
                // The square root spreads stars evenly per unit area.
                var radius = DiskRadius * Math.Sqrt(along);
                var angle = 2 * Math.PI * across;
                x = radius * Math.Cos(angle);
                y = radius * Math.Sin(angle);
                z = 6 * height;
            }

            // Y and Z swap so height ends in Y.
            stars[i] = new GalaxyStar(i, new Double3(x, z, y), Classify(component, classU), component);
        }

        return new PlaceholderGalaxy(stars);
    }

    /// <summary>A code's index, or <c>-1</c> when it does not name a star that exists.</summary>
    public int IndexOfCode(string code)
    {
        ArgumentNullException.ThrowIfNull(code);

        var digits = CodePrefix.Length;

        // Prefix plus exactly four characters, so only stars 1 to 9999 can be named.
        if (code.Length != digits + 4)
        {
            return -1;
        }

        if (!code.StartsWith(CodePrefix, StringComparison.OrdinalIgnoreCase))
        {
            return -1;
        }

        // Only plain digits parse; codes are one-based, so AR-0001 is index 0 and AR-0000 gives
        // -1.
        if (!int.TryParse(code.AsSpan(digits), System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out var number))
        {
            return -1;
        }

        var index = number - 1;
        return index < 0 || index >= _stars.Length ? -1 : index;
    }

    /// <summary>
    /// Both indices must be in range.
    /// </summary>
    public double DistanceLy(int a, int b)
    {
        var delta = _stars[b].Position - _stars[a].Position;

        return Math.Sqrt(Double3.Dot(delta, delta));
    }

    /// <summary>
    /// The home star, identified by what it is: a G star in the arms, between 150 and 210
    /// from the centre and close to the plane, rather than by an index.
    /// </summary>
    public GalaxyStar HomeStar()
    {
        foreach (var star in _stars)
        {
            // Distance from the centre in the X–Z plane; Y is height.
            var radius = Math.Sqrt(star.Position.X * star.Position.X + star.Position.Z * star.Position.Z);

            if (star.Class == StarClass.G
                && star.Component == GalaxyComponent.Arm
                && radius is >= 150 and <= 210
                && Math.Abs(star.Position.Y) < 4)
            {
                return star;
            }
        }

        // No star matches: the first star is returned.
        return _stars[0];
    }

    /// <summary>
    /// Example: u = 0.3 is G in the arms (0.14 ≤ 0.3 &lt; 0.36) but K in the core.
    /// </summary>
    private static StarClass Classify(GalaxyComponent component, double u)
    {
        // Most stars are K and M, and blue stars are rare.
        var (a, g, k) = component switch
        {
            GalaxyComponent.Core => (0.02, 0.15, 0.50),
            GalaxyComponent.Bar => (0.04, 0.20, 0.52),
            GalaxyComponent.Arm => (0.14, 0.36, 0.62),
            _ => (0.05, 0.25, 0.55),
        };

        // The thresholds are cumulative: in the arms OB 14%, G 22%, K 26%, M 38%.
        return u < a ? StarClass.OB
            : u < g ? StarClass.G
            : u < k ? StarClass.K
            : StarClass.M;
    }
}
