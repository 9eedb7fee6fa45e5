/*
 * Builds a read-only tree of a star system's star, planets, moons and belt from a system code, a
 * star class and a galaxy component. Generate checks that the code is canonical, then generates
 * the system with StarSystem under GeneratorRules.V1. It wraps each generated planet through
 * PlanetOf, which gets moons and Hill radii from MinorBodies and assigns environment classes
 * through BodyEnvironment. A moon's type and environment come from its parent planet's equilibrium
 * temperature, so all moons of one planet share one type. Instances come only from Generate,
 * because the constructor is private.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlteTor.Universe;

/// <summary>
/// The assembled planetary system of a stellar system: star, planets, moons and belt,
/// read as one tree.
/// </summary>
public sealed class PlanetarySystem
{
    /// <summary>
    /// The universe generator version.
    /// </summary>
    public const int GeneratorVersion = 1;

    private PlanetarySystem(
        string code,
        Star star,
        IReadOnlyList<SystemPlanet> planets,
        SystemBelt? belt)
    {
        Code = code;
        Star = star;
        Planets = planets;
        Belt = belt;
    }

    /// <summary>The star system code, parent of this system.</summary>
    public string Code { get; }

    /// <summary>The system star.</summary>
    public Star Star { get; }

    /// <summary>The system's planets.</summary>
    public IReadOnlyList<SystemPlanet> Planets { get; }

    /// <summary>The asteroid belt, or <c>null</c> for a system without one.</summary>
    public SystemBelt? Belt { get; }

    /// <summary>
    /// Generates the planetary system of one galaxy star.
    /// </summary>
    public static PlanetarySystem Generate(GalaxyStar star)
    {
        // The star's own code still goes through the canonical-code check in the overload below.
        return Generate(star.Code, star.Class, star.Component);
    }

    /// <summary>The planetary system of a canonical star system code.</summary>
    public static PlanetarySystem Generate(
        string code,
        StarClass starClass,
        GalaxyComponent component)
    {
        ArgumentNullException.ThrowIfNull(code);
        // Parsing alone is not enough: the parsed sector and number must format back to exactly
        // the input string, so a code that parses but formats differently is rejected.
        if (Codes.ParseSystemCode(code) is not { } address || Codes.SystemCode(address.Sector, address.Number) != code)
        {
            throw new ArgumentException($"\"{code}\" is not a canonical system code", nameof(code));
        }

        // The rules are fixed to V1 here, whatever the caller passes.
        var system = StarSystem.Generate(code, starClass, component, GeneratorRules.V1);

        // Planets keep the order of system.Planets, and ToArray runs MoonsOf once per planet
        // instead of on every enumeration.
        var planets = system.Planets
            .Select(planet => PlanetOf(system, planet, code, starClass))
            .ToArray();

        // The belt's code is the system code followed by " A", and its bodies come from
        // MinorBodies. Belt is null when the generated system has none.
        var belt = system.Belt is { } source
            ? new SystemBelt(
                source.Slot,
                source.Inner,
                source.Outer,
                source.ParticleCount,
                source.ParticleSeed,
                $"{code} A",
                MinorBodies.BeltBodiesOf(system, code))
            : null;

        return new PlanetarySystem(code, system.Star, planets, belt);
    }

    /// <summary>A planet's observable surface environment.</summary>
    public static EnvironmentClass PlanetEnvironment(Planet planet, StarClass starClass)
    {
        ArgumentNullException.ThrowIfNull(planet);
        // The planet's radius is stored in Earth radii and converted to kilometres, so RadiusEarth
        // 2 becomes 2 × EarthRadiusKm.
        var input = new EnvironmentInput(
            planet.Type,
            planet.Atmosphere,
            planet.Pressure,
            planet.Tsurf,
            planet.Gravity,
            planet.RadiusEarth * StarSystem.EarthRadiusKm,
            false,
            starClass);
        return BodyEnvironment.Of(input);
    }

    /// <summary>A moon's surface environment: ice below 170 K equilibrium, else airless rock.</summary>
    public static EnvironmentClass MoonEnvironment(Planet planet, double radiusKm, StarClass starClass)
    {
        ArgumentNullException.ThrowIfNull(planet);
        // A moon has no atmosphere, zero pressure and zero gravity, and takes its parent's Teq as
        // its temperature; only its radius is its own. For example, Teq 169.9 gives Ice, while 170
        // or 200 gives Rocky.
        var input = new EnvironmentInput(
            MoonType(planet),
            Atmosphere.None,
            0,
            planet.Teq,
            0,
            radiusKm,
            false,
            starClass);
        return BodyEnvironment.Of(input);
    }

    // inferred moon type: ice below 170 K equilibrium, else bare rock
    private static PlanetType MoonType(Planet planet) =>
        planet.Teq >= 170 ? PlanetType.Rocky : PlanetType.Ice;

    /// <summary>
    /// Copies the generated planet's fields unchanged and adds the surface environment, Hill radii
    /// and moons.
    /// </summary>
    private static SystemPlanet PlanetOf(
        StarSystem system,
        Planet planet,
        string code,
        StarClass starClass)
    {
        var extended = MinorBodies.MoonsOf(system, planet, code);

        // Computed once per planet, because it depends only on the planet and not on the moon.
        var moonType = MoonType(planet);

        var moons = extended.Moons
            .Select(moon => new SystemMoon(
                moon.Number,
                moon.Code,
                moon.Kind,
                moonType,
                moon.RadiusKm,
                moon.MassEarth,
                moon.Orbit,
                moon.Look,
                planet.Teq,
                MoonEnvironment(planet, moon.RadiusKm, starClass)))
            .ToArray();

        return new SystemPlanet
        {
            Index = planet.Index,
            Letter = planet.Letter,
            Code = planet.Name,
            Slot = planet.Slot,
            Type = planet.Type,
            Orbit = planet.Orbit,
            RadiusEarth = planet.RadiusEarth,
            Density = planet.Density,
            MassEarth = planet.MassEarth,
            Gravity = planet.Gravity,
            Teq = planet.Teq,
            Tsurf = planet.Tsurf,
            Atmosphere = planet.Atmosphere,
            Pressure = planet.Pressure,
            Hostile = planet.Hostile,
            YieldHint = planet.YieldHint,
            Ring = planet.Ring,
            TiltDeg = planet.TiltDeg,
            EquatorNodeDeg = planet.EquatorNodeDeg,
            DayHours = planet.DayHours,
            Look = planet.Look,
            LookSeed = planet.LookSeed,
            Environment = PlanetEnvironment(planet, starClass),
            HillRadii = extended.HillRadii,
            Moons = moons,
        };
    }
}
