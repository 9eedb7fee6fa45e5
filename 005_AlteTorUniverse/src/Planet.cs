using System.Collections.Generic;

namespace AlteTor.Universe;

/// <summary>
/// A moon orbiting a planet (or a standalone captured-object slot).
/// All distances in Earth radii; all angles in degrees.
/// </summary>
/// <param name="Index">Position of the moon in its planet's list.</param>
/// <param name="Name">Display name.</param>
/// <param name="Type">Body type.</param>
/// <param name="RadiusEarth">Radius in Earth radii.</param>
/// <param name="Orbit">Orbital elements (§7).</param>
public sealed record Moon(int Index, string Name, PlanetType Type, double RadiusEarth, Orbit Orbit);

/// <summary>
/// One arc-position in a star system: a letter index (b1, c1, …), a derived
/// name, elliptical orbit, physical properties, atmosphere, optional ring,
/// axial tilt, hostility flag, day length, moons.
/// </summary>
public sealed record Planet
{
    /// <summary>Derived letter index, 0 = 'a'.</summary>
    public required int Index { get; init; }
    /// <summary>
    /// Must agree with Index, where Index 0 is 'a' and Index 1 is 'b'. Nothing here checks that
    /// pairing, so set both together.
    /// </summary>
    public required char Letter { get; init; }
    /// <summary>
    /// Record equality compares Moons by list reference rather than by content. Two planets with
    /// identical moons held in separate lists are therefore not equal.
    /// </summary>
    public required string Name { get; init; }
    /// <summary>Orbital arc slot 1–10 (the arrow index).</summary>
    public required int Slot { get; init; }
    /// <summary>
    /// Type decides whether Ring is filled: only GasGiant and IceGiant carry one, and every other
    /// type leaves it null.
    /// </summary>
    public required PlanetType Type { get; init; }
    /// <summary>Six Keplerian elements, computed at generation (§7).</summary>
    public required Orbit Orbit { get; init; }
    /// <summary>Radius in Earth radii.</summary>
    public required double RadiusEarth { get; init; }
    /// <summary>Density in g/cm³.</summary>
    public required double Density { get; init; }
    /// <summary>Mass in Earth masses (derived: ρ × R³).</summary>
    public required double MassEarth { get; init; }
    /// <summary>Surface gravity in m/s².</summary>
    public required double Gravity { get; init; }
    /// <summary>Equilibrium temperature in K (pre-greenhouse).</summary>
    public required double Teq { get; init; }
    /// <summary>Surface temperature in K (after atmosphere).</summary>
    public required double Tsurf { get; init; }
    /// <summary>
    /// Tsurf is documented as the temperature after atmosphere, so changing Atmosphere or Pressure
    /// without recomputing Tsurf leaves the record inconsistent.
    /// </summary>
    public required Atmosphere Atmosphere { get; init; }
    /// <summary>Atmospheric surface pressure in Earth atmospheres.</summary>
    public required double Pressure { get; init; }
    /// <summary>True ⇔ LifeHabitability == 0.</summary>
    public required bool Hostile { get; init; }
    /// <summary>1 / 2 / 3, informing "of note" wording in the spec.</summary>
    public required int YieldHint { get; init; }
    /// <summary>Present on GasGiant/IceGiant, null otherwise.</summary>
    public required Ring Ring { get; init; }
    /// <summary>Axial tilt in degrees, 0–90, rolled independently per planet.</summary>
    public required double TiltDeg { get; init; }
    /// <summary>Longitude of ascending node in degrees, 0–360, rolled independently per planet.</summary>
    public required double EquatorNodeDeg { get; init; }
    /// <summary>Day length in Earth hours (negative = retrograde).</summary>
    public required double DayHours { get; init; }
    /// <summary>Human-readable look label (§8.2).</summary>
    public required string Look { get; init; }
    /// <summary>Per-planet PRNG state (§5.6).</summary>
    public required uint LookSeed { get; init; }
    /// <summary>Empty list if the planet has no moons — never null (§9.3).</summary>
    public required IReadOnlyList<Moon> Moons { get; init; }
}

/// <summary>
/// A belt lifted to an object in its own right.
/// </summary>
/// <param name="Slot">Arc slot 1–10 — keeps lookup by slot working on the unified list.</param>
/// <param name="Inner">Inner edge in AU.</param>
/// <param name="Outer">Outer edge in AU.</param>
/// <param name="ParticleCount">Number of particles in the belt.</param>
/// <param name="ParticleSeed">Seed for particle placement.</param>
public sealed record Belt(int Slot, double Inner, double Outer, int ParticleCount, uint ParticleSeed);
