namespace AlteTor.Universe;

/// <summary>
/// One planet in the system payload: its identity, physical data, look and moons.
/// </summary>
public sealed record SystemPlanet
{
    /// <summary>0-based position in <see cref="AlteTor.Universe.SolarSystem.Planets"/>.</summary>
    public required int Index { get; init; }

    /// <summary>The planet's letter, the name's last character.</summary>
    public required char Letter { get; init; }

    /// <summary>The cyphered planet name, e.g. <c>RNY5TA_maya</c>.</summary>
    public required string Code { get; init; }

    /// <summary>The planet's cypher slot.</summary>
    public required int Slot { get; init; }

    /// <summary>The physical type.</summary>
    public required PlanetType Type { get; init; }

    /// <summary>Its orbit around the star. May be eccentric / inclined.</summary>
    public required Orbit Orbit { get; init; }

    /// <summary>Equatorial planet radius in Earth radii.</summary>
    public required double RadiusEarth { get; init; }

    /// <summary>Mean density in g/cm³.</summary>
    public required double Density { get; init; }

    /// <summary>Planet mass in Earth masses.</summary>
    public required double MassEarth { get; init; }

    /// <summary>Surface gravity in m/s².</summary>
    public required double Gravity { get; init; }

    /// <summary>Equilibrium temperature in kelvin — before the greenhouse term.</summary>
    public required double Teq { get; init; }

    /// <summary>Surface temperature in kelvin (equilibrium + greenhouse).</summary>
    public required double Tsurf { get; init; }

    /// <summary>The atmosphere shell model (see <see cref="AlteTor.Universe.Atmosphere"/>).</summary>
    public required Atmosphere Atmosphere { get; init; }

    /// <summary>Surface pressure in bar (0 = none).</summary>
    public required double Pressure { get; init; }

    /// <summary>Whether Tsurf is outside the survivable band.</summary>
    public required bool Hostile { get; init; }

    /// <summary>Yield hint.</summary>
    public required int YieldHint { get; init; }

    /// <summary>Ring system, if any (see <see cref="AlteTor.Universe.Ring"/>).</summary>
    public required Ring Ring { get; init; }

    /// <summary>Axial tilt (obliquity) to the orbital plane in degrees.</summary>
    public required double TiltDeg { get; init; }

    /// <summary>Ascending node of the equator relative to the orbit's reference direction, degrees.</summary>
    public required double EquatorNodeDeg { get; init; }

    /// <summary>Rotation period in hours, signed (negative = retrograde spin).</summary>
    public required double DayHours { get; init; }

    /// <summary>The planet's look word.</summary>
    public required string Look { get; init; }

    /// <summary>Seed derived from <see cref="Look"/> for deterministic noise.</summary>
    public required uint LookSeed { get; init; }

    /// <summary>Environment class for hex-grid bodies.</summary>
    public required EnvironmentClass Environment { get; init; }

    /// <summary>Orbital radius in Hill radii.</summary>
    public required double HillRadii { get; init; }

    /// <summary>The moon payload (may be empty).</summary>
    public required IReadOnlyList<SystemMoon> Moons { get; init; }

    /// <summary>True for the hex-grid environment bodies.</summary>
    public bool HasHexes => BodyEnvironment.HasHexGrid(Environment);

    /// <summary>Equatorial radius in kilometres, from <see cref="RadiusEarth"/>.</summary>
    public double RadiusKm => RadiusEarth * StarSystem.EarthRadiusKm;
}
