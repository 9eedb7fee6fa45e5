using System;

namespace AlteTor.Stage;

/// <summary>
/// The noise volume the nebula shader samples — a port of the Densities mod's
/// scalar Perlin, built the way its tooling builds it: eight noise cells a
/// side at 64 voxels, interpolated between cell corners, four independent
/// channels, each remapped with the mod's own 1.45 gain.
/// </summary>
public static class NoiseField
{
    /// <summary>
    /// Voxels per axis. The field is periodic, so the shader's wrapped lookups
    /// stay continuous across every face.
    /// </summary>
    public const int Size = 64;

    /// <summary>
    /// Noise cells per axis.
    /// </summary>
    public const int Cells = 8;

    /// <summary>
    /// Channels per voxel, each from its own gradient table.
    /// </summary>
    public const int Channels = 4;

    // The 12 edge directions of a cube: rows are (x, y, z) and each has two
    // of its coordinates at ±1 and the one at 0.
    private static readonly int[,] Gradients =
    {
        { 1, 1, 0 }, { -1, 1, 0 }, { 1, -1, 0 }, { -1, -1, 0 },
        { 1, 0, 1 }, { -1, 0, 1 }, { 1, 0, -1 }, { -1, 0, -1 },
        { 0, 1, 1 }, { 0, -1, 1 }, { 0, 1, -1 }, { 0, -1, -1 }
    };

    /// <summary>
    /// Each channel's own gradient table: 512 entries from a 32-bit xorshift,
    /// each state taken modulo twelve.
    /// </summary>
    private static int[] GradientTable(uint seed)
    {
        // 512 = 8³ entries, one per cell of the wrapped grid. Corner's largest index is ((7 × 8) +
        // 7) × 8 + 7 = 511.
        var chain = new int[512];
        var state = seed;

        for (var i = 0; i < chain.Length; i++)
        {
            state ^= state << 13;
            state ^= state >> 17;
            state ^= state << 5;
            // Reduces each state to one of the 12 gradient rows.
            chain[i] = (int)(state % 12);
        }

        return chain;
    }

    /// <summary>
    /// C#'s % keeps the sign, so the second % gives a true modulo: -1 maps to 7 and 8 maps to 0.
    /// </summary>
    internal static int Wrap(int i) => ((i % Cells) + Cells) % Cells;

    /// <summary>
    /// A corner's gradient dotted with the offset from it, the corner's cell
    /// wrapped so the field tiles.
    /// </summary>
    private static double Corner(
        int[] table,
        int ix,
        int iy,
        int iz,
        double x,
        double y,
        double z)
    {
        // Wrapping makes cell 8 reuse cell 0's gradient. That repeats the field every 8 cells,
        // which is 64 voxels.
        var gradient = table[((Wrap(iz) * Cells) + Wrap(iy)) * Cells + Wrap(ix)];
        return (Gradients[gradient, 0] * x) + (Gradients[gradient, 1] * y) + (Gradients[gradient, 2] * z);
    }

    /// <summary>
    /// The quintic fade: zero first and second derivatives at the cell edges,
    /// so adjacent cells meet without a seam.
    /// </summary>
    private static double Fade(double t) => t * t * t * ((t * ((t * 6) - 15)) + 10);

    /// <summary>
    /// Scalar Perlin with the quintic fade in the lineage's factor order:
    /// fade on x then y then z, interpolated across x, y, then z. Roughly
    /// ±0.7 before the mod's 1.45 gain.
    /// </summary>
    private static double Perlin(double x, double y, double z, int[] table)
    {
        // Floor rather than a cast, so a negative coordinate gets the cell below it and dx stays
        // in [0, 1).
        var ix = (int)Math.Floor(x);
        var iy = (int)Math.Floor(y);
        var iz = (int)Math.Floor(z);

        var dx = x - ix;
        var dy = y - iy;
        var dz = z - iz;

        var u = Fade(dx);
        var v = Fade(dy);
        var w = Fade(dz);

        // Eight corners, each one's offset from that corner.
        var n000 = Corner(table, ix, iy, iz, dx, dy, dz);
        var n100 = Corner(table, ix + 1, iy, iz, dx - 1, dy, dz);
        var n010 = Corner(table, ix, iy + 1, iz, dx, dy - 1, dz);
        var n110 = Corner(table, ix + 1, iy + 1, iz, dx - 1, dy - 1, dz);
        var n001 = Corner(table, ix, iy, iz + 1, dx, dy, dz - 1);
        var n101 = Corner(table, ix + 1, iy, iz + 1, dx - 1, dy, dz - 1);
        var n011 = Corner(table, ix, iy + 1, iz + 1, dx, dy - 1, dz - 1);
        var n111 = Corner(table, ix + 1, iy + 1, iz + 1, dx - 1, dy - 1, dz - 1);

        // Interpolation runs across x, then y, then z. Changing the order changes the rounding and
        // can shift the spot values a test compares.
        var xb0 = n000 + (u * (n100 - n000));
        var xb1 = n010 + (u * (n110 - n010));
        var xb2 = n001 + (u * (n101 - n001));
        var xb3 = n011 + (u * (n111 - n011));
        var yb0 = xb0 + (v * (xb1 - xb0));
        var yb1 = xb2 + (v * (xb3 - xb2));
        return yb0 + (w * (yb1 - yb0));
    }

    /// <summary>
    /// The field, <see cref="Size"/>³ × <see cref="Channels"/> floats in z-then-
    /// y-then-x, channel innermost — the layout the shader's 3D sampling wants.
    /// Each channel is the mod's tooling formula: a Perlin, gained 1.45,
    /// clamped to ±1, with its own gradient table so the channels do not lie
    /// along one another.
    /// </summary>
    public static float[] Build()
    {
        var tables = new int[Channels][];

        for (var c = 0; c < Channels; c++)
        {
            // Seeds are 388817, 396736, 404655 and 412574, one per channel. Sample derives the
            // same seed from the same formula.
            tables[c] = GradientTable((uint)(388817 + (c * 7919)));
        }

        var volume = new float[Size * Size * Size * Channels];

        for (var z = 0; z < Size; z++)
        {
            for (var y = 0; y < Size; y++)
            {
                for (var x = 0; x < Size; x++)
                {
                    // Channel is innermost. Voxel (1, 0, 0) starts at 4, (0, 1, 0) at 256, and (0,
                    // 0, 1) at 16384.
                    var at = ((((z * Size) + y) * Size) + x) * Channels;

                    for (var c = 0; c < Channels; c++)
                    {
                        // Eight cells over 64 voxels puts voxel 8 at cell coordinate 1.0. The last
                        // voxel sits at 7.875, and one more would wrap back onto cell 0.
                        var raw = Perlin(x * (double)Cells / Size, y * (double)Cells / Size, z * (double)Cells / Size, tables[c]) * 1.45;
                        volume[at + c] = (float)Math.Clamp(raw, -1, 1);
                    }
                }
            }
        }

        return volume;
    }

    /// <summary>
    /// One channel's value at a point in cell space — the same function
    /// <see cref="Build"/> samples a voxel with, exposed so a test can hold the
    /// port against the lineage's spot values.
    /// </summary>
    public static double Sample(double x, double y, double z, int channel)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(channel);
        // Channel must be in [0, 3], matching the tables Build makes.
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(channel, Channels);

        // Unlike Build, the gained value is not clamped, so it can exceed ±1. The table is rebuilt
        // on every call.
        return Perlin(x, y, z, GradientTable((uint)(388817 + (channel * 7919)))) * 1.45;
    }
}
