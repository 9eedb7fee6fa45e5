using System.Collections.Generic;

namespace AlteTor.Stage;

/// <summary>One batch's per-instance layout: the only typed description of its custom data.</summary>
public readonly record struct GalaxyInstanceLayout(string Shader, string Custom, string Meaning);

/// <summary>
/// One layout per batch, named by its shader: the place to ask what a batch's custom
/// instance data means.
/// </summary>
public static class GalaxyInstanceLayouts
{
    /// <summary>
    /// Each shader has one layout. Custom lists the components the batch fills, and an empty string
    /// means none.
    /// </summary>
    public static IReadOnlyList<GalaxyInstanceLayout> All { get; } =
    [
        new("galaxy_points", "x", "x: the star's luminosity"),
        new("sector_cloud", "xy", "x: the sector's expected stars; y: 1 for the cube's own sectors"),
        new("link_ribbon", "xyz", "xyz: the other end (a link's far star, a stalk's foot) in light-years from the floating origin"),
        new("galaxy_impostor", "", "none: one instance, the texture does the work"),
        new("points", "x", "x: the halo's size in pixels (the core reuses the system level's point shader)"),
    ];
}
