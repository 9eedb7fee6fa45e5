/*
 * Immutable bundle of a body's surface parameters, environment class, lock flag and flux.
 */
namespace AlteTor.Universe;

public readonly record struct SurfaceInput(
    string Code,
    EnvironmentClass Environment,
    PlanetType Type,
    double RadiusKm,
    double Tsurf,
    double Pressure,
    bool Locked,
    double Flux);
