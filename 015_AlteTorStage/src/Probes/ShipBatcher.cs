namespace AlteTor.Stage.Probes;

using AlteTor.Universe;

/// <summary>
/// Batches the fleet for the probe: far ships as points, near ships assembled into
/// their designs' module primitives - each part a placement with its remembered offset
/// turned by the ship's heading, the primitive's scale its remembered size; nothing
/// rediscovers the offsets from the pixels.
/// </summary>
public sealed class ShipBatcher
{
    private static readonly Double3 Up = new(0, 1, 0);

    private readonly ShipTraffic _traffic;
    private readonly ModulePart[][] _parts;
    private readonly double _pointSize;
    private readonly int _assembledLimit;
    private readonly double[] _keys;
    private readonly int[] _order;
    private readonly bool[] _assembled;

    /// <summary>The per-batch capacities are sized to each mesh's parts at the fleet's
    /// most-packed assembled count.</summary>
    public ShipBatcher(
        ShipTraffic traffic,
        IReadOnlyList<ShipDesign> designs,
        int meshCount,
        int assembledLimit,
        double pointSize = 40)
    {
        ArgumentNullException.ThrowIfNull(traffic);
        ArgumentNullException.ThrowIfNull(designs);

        _traffic = traffic;
        _parts = [.. designs.Select(design => design.Parts.ToArray())];
        _pointSize = pointSize;
        // The cap is a count of ships rather than a distance threshold.
        _assembledLimit = Math.Min(assembledLimit, traffic.Count);

        var buffers = new int[meshCount];

        for (int mesh = 0; mesh < meshCount; mesh++)
        {
            // The mesh's slots go to the assembled ships whose designs use it most.
            var perDesign = _parts
                .Select(part => part.Count(p => p.Mesh == mesh))
                .ToArray();

            // The sum of the largest per-ship counts bounds any choice of nearest ships. With
            // counts 3 and 1, ships of designs 0, 1, 1 and a limit of 2, this gives 4, so Modules
            // never drops.
            buffers[mesh] = Enumerable.Range(0, traffic.Count)
                .Select(ship => perDesign[traffic.Design(ship)])
                .OrderDescending()
                .Take(_assembledLimit) // nearest earn a slot whatever their design
                .Sum();
        }

        Modules = new InstanceBatches(buffers);
        // One point batch, sized for the whole fleet: no ship drawn as a point can drop.
        Points = new InstanceBatches([traffic.Count]);
        _keys = new double[traffic.Count];
        _order = new int[traffic.Count];
        _assembled = new bool[traffic.Count];
    }

    public InstanceBatches Modules { get; }
    public InstanceBatches Points { get; }
    public int Assembled { get; private set; }

    /// <summary>
    /// Sorts the fleet by squared distance from the eye at <paramref name="t"/> and marks
    /// the nearest, up to the assembled limit, for assembly.
    /// </summary>
    public void Resort(Double3 eye, double t)
    {
        for (int ship = 0; ship < _keys.Length; ship++)
        {
            (Double3 position, _) = _traffic.At(ship, t);
            var relative = position - eye;

            _keys[ship] = Double3.Dot(relative, relative);
            _order[ship] = ship;
        }

        // The ship indices are reordered alongside the keys. Ships at equal distance take no
        // defined order.
        Array.Sort(_keys, _order);

        // Until Resort runs, every ship is unmarked and Fill draws the whole fleet as points.
        for (int rank = 0; rank < _order.Length; rank++)
            _assembled[_order[rank]] = rank < _assembledLimit;
    }

    /// <summary>Fills both tables from the fleet's positions at <paramref name="t"/>.</summary>
    public void Fill(Double3 eye, double t)
    {
        Modules.Clear();
        Points.Clear();
        Assembled = 0;

        // Positions come from t, but the marks come from the last Resort, so a ship marked earlier
        // stays assembled even after moving away.
        for (int ship = 0; ship < _traffic.Count; ship++)
        {
            (var position, var heading) = _traffic.At(ship, t);

            var relative = position - eye;
            var distance = relative.Length;

            // One factor for offset and size alike, so the model's relative size never
            // moves.
            var factor = distance > 0 ? DistanceMap.Map(distance) / distance : 1.0;

            var offset = relative * factor;

            if (!_assembled[ship])
            {
                // Far: one point of the probe's point size.
                var unit = _pointSize * factor;
                Points.Add(0, new(unit, 0, 0), new(0, unit, 0), new(0, 0, unit), offset);

                continue;
            }

            // Headings are horizontal unit vectors, so (hx, 0, hz) x Up gives (-hz, 0, hx), and
            // the three axes stay orthonormal.
            var directions = Double3.Cross(heading, Up);
            var parts = _parts[_traffic.Design(ship)];

            // The design's parts on their remembered offsets: one transformed placement
            // each, scaled by the remembered size.
            foreach (var part in parts)
            {
                // Offsets are in hull space: X along the heading, Y up and Z to the side.
                var shifted = heading * part.Offset.X + Up * part.Offset.Y + directions * part.Offset.Z;

                Modules.Add(part.Mesh,
                    heading * (part.Size.X * factor),
                    Up * (part.Size.Y * factor),
                    directions * (part.Size.Z * factor),
                    offset + shifted * factor);
            }

            Assembled++;
        }
    }
}
