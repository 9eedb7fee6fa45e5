using AlteTor.Universe;

namespace AlteTor.Stage.Probes;

/// <summary>
/// A deterministic stand-in fleet for rendering tests and the load probe. Seeded, so the
/// same arguments always build the same fleet.
/// </summary>
public sealed record SyntheticFleet(ShipTraffic Traffic, ShipDesign[] Designs)
{
    /// <summary>Meshes to draw — the polygon budget says 40.</summary>
    public const int MeshCount = 40;

    /// <summary>Build a fleet of <paramref name="ships"/> ships around <paramref name="station"/>.</summary>
    public static SyntheticFleet Create(Double3 station, int ships = 3000, int designs = 60, uint seed = 7)
    {
        // Every draw below comes from this one generator in a fixed order, so adding, removing or
        // reordering a Range or Next call changes every fleet built from a given seed.
        Mulberry32 random = new(seed);

        ShipDesign[] design_set = new ShipDesign[designs];
        int mesh = 0;
        for (int d = 0; d < designs; d++)
        {
            int parts = 4 + (int)(random.Next() * 9);
            ModulePart[] modules = new ModulePart[parts];
            double along = 0;
            for (int p = 0; p < parts; p++)
            {
                // The first MeshCount module slots take meshes 0 to 39 in turn, so each mesh
                // appears at least once when the designs have 40 or more modules in total; later
                // slots pick a mesh at random.
                int m = mesh < MeshCount ? mesh++ : (int)(random.Next() * MeshCount);
                Double3 half = new(Range(3, 14), Range(1.5, 6), Range(1.5, 6));
                modules[p] = new ModulePart(m, new Double3(along, Range(-1.5, 1.5), Range(-2, 2)), half);
                // Modules are laid out toward negative X, each step 0.9 of the module's half
                // length.
                along -= half.X * 0.9;
            }
            design_set[d] = new ShipDesign(modules);
        }

        ShipOrbit[] orbits = new ShipOrbit[ships];
        for (int i = 0; i < ships; i++)
        {
            // Radius is drawn log-uniformly between 200 and 19,000, so each decade of radius gets
            // about as many ships as any other.
            double radius = Math.Exp(Range(Math.Log(200), Math.Log(19_000)));
            // Dividing by radius keeps the linear speed at 50 to 300 at any radius; the sign sets
            // the orbit's direction.
            double speed = Range(50, 300) / radius * (random.Next() < 0.5 ? -1 : 1);
            // The centre is lifted by at most 5% of the radius, so wide orbits spread further
            // vertically.
            double lift = Range(-0.05, 0.05) * radius;
            orbits[i] = new ShipOrbit(
                station + new Double3(0, lift, 0),
                Radius: radius,
                AngularSpeed: speed,
                Phase: Range(0, 2 * Math.PI),
                Design: i % designs);
        }

        return new SyntheticFleet(new ShipTraffic(orbits), design_set);

        double Range(double low, double high)
            => low + (high - low) * random.Next();
    }
}
