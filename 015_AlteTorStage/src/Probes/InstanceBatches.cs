namespace AlteTor.Stage.Probes;

using AlteTor.Universe;

/// <summary>
/// One 12-float block per primitive for the instancing path. No partition: the caller
/// sorts and fills, so the tail starves first.
/// </summary>
public sealed class InstanceBatches
{
    /// <summary>Floats of one block: the X, Y and Z axes and the origin, component by component.</summary>
    public const int Stride = 12;

    private readonly float[][] _buffers;
    private readonly int[] _visible;

    public InstanceBatches(IReadOnlyList<int> capacities)
    {
        ArgumentNullException.ThrowIfNull(capacities);

        _buffers = new float[capacities.Count][];
        _visible = new int[capacities.Count];

        for (int i = 0; i < capacities.Count; i++)
        {
            ArgumentOutOfRangeException.ThrowIfNegative(capacities[i]);
            // A zero capacity gives an empty buffer, so every Add to that batch is dropped.
            _buffers[i] = new float[capacities[i] * Stride];
        }
    }

    public int Count => _buffers.Length;
    public float[] Buffer(int batch) => _buffers[batch];
    public int Capacity(int batch) => _buffers[batch].Length / Stride;
    public int Visible(int batch) => _visible[batch];
    public int Dropped { get; private set; }

    public void Clear()
    {
        // Only the counts reset; floats from the previous fill stay past Visible, so readers must
        // take just Visible(batch) * Stride floats.
        Array.Clear(_visible);
        Dropped = 0;
    }

    /// <returns>False once the batch's capacity is spent, the tail being the part the
    /// caller's order starves first.</returns>
    public bool Add(int batch, Double3 x, Double3 y, Double3 z, Double3 origin)
    {
        int used = _visible[batch] * Stride;
        var buffer = _buffers[batch];

        // A full batch leaves its count alone and only tallies the drop, so later, farther
        // primitives are the ones lost.
        if (used + Stride > buffer.Length)
        {
            Dropped++;
            return false;
        }

        // Each run of four floats is one row of a 3x4 affine matrix, so floats 0-3 are the X
        // components of x, y, z and origin. Narrowing to float loses precision on large
        // coordinates.
        buffer[used] = (float)x.X;
        buffer[used + 1] = (float)y.X;
        buffer[used + 2] = (float)z.X;
        buffer[used + 3] = (float)origin.X;
        buffer[used + 4] = (float)x.Y;
        buffer[used + 5] = (float)y.Y;
        buffer[used + 6] = (float)z.Y;
        buffer[used + 7] = (float)origin.Y;
        buffer[used + 8] = (float)x.Z;
        buffer[used + 9] = (float)y.Z;
        buffer[used + 10] = (float)z.Z;
        buffer[used + 11] = (float)origin.Z;

        _visible[batch]++;
        return true;
    }
}
