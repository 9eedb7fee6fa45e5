namespace AlteTor.Universe;

/// <summary>
/// One moon of a planet.
/// </summary>
/// <param name="Number">1.. per planet (the number after the <c>.</c> in the name).</param>
/// <param name="Code">The cyphered moon name, e.g. <c>RNY5TA_maya.3</c>.</param>
/// <param name="Kind">The generator's abstract kind token.</param>
/// <param name="Type">What the rendered moon is.</param>
/// <param name="RadiusKm">Radius in kilometres.</param>
/// <param name="MassEarth">Moon mass in Earth masses.</param>
/// <param name="Orbit">Its orbit around the parent planet (may be eccentric / inclined).</param>
/// <param name="Look">Phase angle, degrees — where the moon sits on its circle around the parent.</param>
/// <param name="Tsurf">Surface temperature in kelvin.</param>
/// <param name="Environment">Environment class for hex-grid moons.</param>
public sealed record SystemMoon(
    int Number,
    string Code,
    MoonKind Kind,
    PlanetType Type,
    double RadiusKm,
    double MassEarth,
    Orbit Orbit,
    double Look,
    double Tsurf,
    EnvironmentClass Environment)
{
    /// <summary>True for the hex-grid environment moons.</summary>
    public bool HasHexes => BodyEnvironment.HasHexGrid(Environment);
}
