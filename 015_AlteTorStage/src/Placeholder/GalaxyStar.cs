using System.Globalization;
using AlteTor.Universe;

namespace AlteTor.Stage.Placeholder;

/// <summary>
/// One star of the galaxy start view's placeholder plot.
/// </summary>
public readonly record struct GalaxyStar(
    int Index,
    Double3 Position,
    StarClass Class,
    GalaxyComponent Component)
{
    /// <summary>The deterministic catalogue code (<c>AR-0001</c>, <c>AR-0002</c>, …).</summary>
    public string Code => "AR-" + (this.Index + 1).ToString("D4", CultureInfo.InvariantCulture);

    /// <summary>The star's distance from the galactic centre, in light-years.</summary>
    public double FromCentreLy => Math.Sqrt((this.Position.X * this.Position.X) + (this.Position.Z * this.Position.Z));
}
