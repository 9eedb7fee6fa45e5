using System;

namespace AlteTor.Stage;

/// <summary>How much of the galaxy a tier is willing to show.</summary>
/// <remarks>
/// The star budget is for the local star layer, the links budget for the skeleton's
/// links, and the cloud radius is the sector cloud's half-width in sectors.
/// </remarks>
public readonly record struct GalaxyBudget(int Stars, int Links, int CloudRadius)
{
    /// <summary>The budget of a quality tier.</summary>
    public static GalaxyBudget For(QualityTier tier) => tier switch
    {
        QualityTier.Low or QualityTier.Lite or QualityTier.Software or QualityTier.Off
            => new(Stars: 12000, Links: 6000, CloudRadius: 8),
        QualityTier.Medium or QualityTier.Standard => new(Stars: 24000, Links: 20000, CloudRadius: 12),
        QualityTier.High => new(Stars: 48000, Links: 50000, CloudRadius: 16),
        _ => throw new ArgumentOutOfRangeException(nameof(tier), tier, null),
    };

    /// <summary>How many sectors the cloud's cube holds.</summary>
    public int CloudPoints
    {
        get
        {
            // The side counts the centre sector. Radius 8 gives 17³ = 4913 points, 12 gives 15,625
            // and 16 gives 35,937.
            int side = 2 * CloudRadius + 1;
            return side * side * side;
        }
    }
}
