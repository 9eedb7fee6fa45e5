/*
 * Records for a station tied to a host by index and orbit, a sized belt particle, and the
 * generator's rule sets.
 */
namespace AlteTor.Universe;

public sealed record Station(string Name, int HostIndex, Orbit Orbit);

public readonly record struct BeltParticle(Orbit Orbit, double Size);

public sealed record GeneratorRules(double RedDwarfOceanBelow)
{
    public static GeneratorRules Prototype { get; } = new(0.3);

    public static GeneratorRules V1 { get; } = new(0.15);
}
