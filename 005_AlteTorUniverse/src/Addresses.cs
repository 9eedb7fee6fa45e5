namespace AlteTor.Universe;

/// <summary>A sector's position in the grid of sectors.</summary>
public readonly record struct SectorIndex(int Sx, int Sy, int Sz);

/// <summary>A star system, numbered within its sector.</summary>
public readonly record struct SystemAddress(SectorIndex Sector, long Number);

/// <summary>
/// One body of a system: a planet, a moon of a planet, the belt, or a
/// numbered body within the belt.
/// </summary>
public readonly record struct BodyPart(BodyPartKind Kind, int Planet, long Number)
{
    /// <summary>The system's belt as a whole.</summary>
    public static BodyPart Belt => new(BodyPartKind.Belt, 0, 0L);

    /// <summary>
    /// Planet is a zero-based index, written as a letter from b onward; Number stays 0, so parsed
    /// and built planets compare equal.
    /// </summary>
    public static BodyPart OfPlanet(int planet) => new(BodyPartKind.Planet, planet, 0L);

    public static BodyPart OfMoon(int planet, long moon) => new(BodyPartKind.Moon, planet, moon);

    /// <summary>
    /// Planet stays 0 here as in Belt, so belt parts differ only by Kind and Number.
    /// </summary>
    public static BodyPart OfBeltBody(long body) => new(BodyPartKind.BeltBody, 0, body);
}

/// <summary>A body within a given system.</summary>
public readonly record struct BodyAddress(SystemAddress System, BodyPart Body)
{
    /// <summary>True for planets and moons, the bodies that carry a hex grid.</summary>
    public bool IsPlanetOrMoon => Body.Kind is BodyPartKind.Planet or BodyPartKind.Moon;
}

/// <summary>A numbered hex cell on a planet or moon.</summary>
public readonly record struct CellAddress(BodyAddress Body, long Cell);
