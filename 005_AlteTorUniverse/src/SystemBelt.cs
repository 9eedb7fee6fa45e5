using System.Collections.Generic;

namespace AlteTor.Universe;

/// <summary>A minor body of the system belt.</summary>
public sealed record SystemBeltBody(
int Number,
string Code,
double RadiusKm,
Orbit Orbit,
double Look)
{
    /// <summary>A minor body always has the minor environment class.</summary>
    public EnvironmentClass Environment => EnvironmentClass.Minor;

    /// <summary>A minor body carries no hex lattice.</summary>
    public bool HasHexes => false;
}

/// <summary>The system's asteroid / debris belt.</summary>
public sealed record SystemBelt(
int Slot,
double Inner,
double Outer,
int ParticleCount,
uint ParticleSeed,
string Code,
IReadOnlyList<SystemBeltBody> Bodies);
