/*
 * Immutable record struct that carries the body parameters BodyEnvironment.Of reads, passed by in
 * to avoid copying.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace AlteTor.Universe;

/// <summary>
/// Of compares Pressure, Tsurf and Gravity with inclusive bounds, so a Tsurf of exactly 275 falls
/// inside the Garden band.
/// </summary>
public readonly record struct EnvironmentInput(
        PlanetType Type,
        Atmosphere Atmosphere,
        double Pressure,
        double Tsurf,
        double Gravity,
        double RadiusKm,
        bool BeltBody,
        StarClass StarClass)
{
    /// <summary>
    /// These init properties replace the generated positional ones, so copies made with "with"
    /// still work.
    /// </summary>
    public PlanetType Type { get; init; } = Type;
    public Atmosphere Atmosphere { get; init; } = Atmosphere;
    public double Pressure { get; init; } = Pressure;
    public double Tsurf { get; init; } = Tsurf;
    public double Gravity { get; init; } = Gravity;
    public double RadiusKm { get; init; } = RadiusKm;
    public bool BeltBody { get; init; } = BeltBody;
    public StarClass StarClass { get; init; } = StarClass;
}
