namespace AlteTor.Universe;

/// <summary>The finished density grid.</summary>
/// <remarks>
/// The grid is fixed data, loaded from an embedded resource rather than
/// rebuilt from formulas.
/// </remarks>
public sealed class DensityTable
{
    /// <summary>Cells along each axis of the published grid.</summary>
    public const int Size = 256;

    /// <summary>Side of one cell, in parsecs.</summary>
    public const double CellSize = 512;

    /// <summary>Origin of the grid, in parsecs; cell centres lie at
    /// <c>Origin + (i + ½)·CellSize</c>.</summary>
    public const double Origin = -65_536;

    /// <summary>The bytes a v1 file holds.</summary>
    public const int FileBytes = Cells * 17;

    private const string V1Resource = "density-v1/table.bin";
    /// <summary>
    /// Each cell holds an 8-byte Σ, an 8-byte h and a 1-byte tag, so a file is 65,536 × 17 =
    /// 1,114,112 bytes.
    /// </summary>
    private const int Cells = Size * Size;
    private readonly double[] _sigma;
    private readonly double[] _height;
    private readonly byte[] _component;

    /// <summary>
    /// The arrays are stored as given; Decode passes freshly built ones that nothing else holds.
    /// </summary>
    private DensityTable(double[] sigma, double[] height, byte[] component)
    {
        _sigma = sigma;
        _height = height;
        _component = component;
    }

    /// <summary>The grid this library carries.</summary>
    /// <exception cref="InvalidOperationException">The library carries no grid.</exception>
    /// <exception cref="InvalidDataException">The embedded file is not a v1 grid.</exception>
    public static DensityTable LoadV1()
    {
        using Stream stream = typeof(DensityTable).Assembly.GetManifestResourceStream(V1Resource)
            ?? throw new InvalidOperationException(
                "The library carries no " + V1Resource + '.');
        byte[] bytes = new byte[FileBytes];
        stream.ReadExactly(bytes);
        // ReadExactly throws on a short resource, and this extra read rejects a long one, so only
        // an exact-length file reaches Decode.
        if (stream.ReadByte() != -1)
            throw new InvalidDataException(
                V1Resource + " is longer than " + FileBytes + " bytes.");
        return Decode(bytes);
    }

    /// <summary>Reads a grid payload, validating it whole as it goes.</summary>
    /// <exception cref="ArgumentException"><paramref name="bytes"/> is not a v1 grid.</exception>
    public static DensityTable Decode(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length != FileBytes)
            throw new ArgumentException(
                "A density table has " + FileBytes + " bytes, not " + bytes.Length + '.',
                nameof(bytes));
        var sigma = new double[Cells];
        var height = new double[Cells];
        for (int j = 0; j < Cells; j++)
        {
            // The payload is three planes, not interleaved cells: all Σ values, then all h values
            // from byte 8·Cells, then the tags from byte 16·Cells.
            double s = System.Buffers.Binary.BinaryPrimitives.ReadDoubleLittleEndian(
                bytes.Slice(8 * j));
            double h = System.Buffers.Binary.BinaryPrimitives.ReadDoubleLittleEndian(
                bytes.Slice(8 * (Cells + j)));
            if (!double.IsFinite(s) || s < 0d)
                throw new ArgumentException(
                    "Cell " + j + ": Σ is " + s.ToString("R") + '.', nameof(bytes));
            // A Σ of zero is allowed, but h must be strictly positive because DensityAt divides by
            // it.
            if (!double.IsFinite(h) || h <= 0d)
                throw new ArgumentException(
                    "Cell " + j + ": h is " + h.ToString("R") + '.', nameof(bytes));
            sigma[j] = s;
            height[j] = h;
        }
        var component = bytes[(16 * Cells)..].ToArray();
        int bad = Array.FindIndex(component, tag => tag > 3);
        if (bad >= 0)
            throw new ArgumentException(
                "Cell " + bad + ": component " + component[bad] + '.', nameof(bytes));
        return new DensityTable(sigma, height, component);
    }

    /// <summary>The surface density of cell <paramref name="ix"/>,
    /// <paramref name="iz"/>, in nodes per square parsec.</summary>
    public double Sigma(int ix, int iz) => _sigma[Index(ix, iz)];

    /// <summary>The scale height of cell <paramref name="ix"/>,
    /// <paramref name="iz"/>, in parsecs.</summary>
    public double Height(int ix, int iz) => _height[Index(ix, iz)];

    /// <summary>The component of cell <paramref name="ix"/>,
    /// <paramref name="iz"/>.</summary>
    public GalaxyComponent Component(int ix, int iz) => (GalaxyComponent)_component[Index(ix, iz)];

    /// <summary>Surface node density at (<paramref name="x"/>,
    /// <paramref name="z"/>), in nodes per square parsec.</summary>
    /// <remarks>
    /// The four cells around the point are mixed bilinearly with their centres
    /// a half cell in, and points beyond the outermost centres clamp to the
    /// edge cells.
    /// </remarks>
    public double ColumnAt(double x, double z) => Interpolate(_sigma, x, z);

    /// <summary>The disk scale height at (<paramref name="x"/>,
    /// <paramref name="z"/>), in parsecs.</summary>
    public double HeightAt(double x, double z) => Interpolate(_height, x, z);

    /// <summary>Density at (<paramref name="x"/>,
    /// <paramref name="y"/>, <paramref name="z"/>), in nodes per cubic parsec,
    /// along a vertical <c>(1 + (y/h)²)⁻²</c> profile.</summary>
    public double DensityAt(double x, double y, double z)
    {
        double s = ColumnAt(x, z);
        double h = HeightAt(x, z);
        double t = y / h;
        double c = 1 + t * t;
        // (1 + t²)⁻² integrates over all y to πh/2, so the factor 2Σ/(πh) makes the vertical
        // column sum back to exactly Σ.
        return 2 * s / (Math.PI * h) / (c * c);
    }

    /// <summary>The component at (<paramref name="x"/>,
    /// <paramref name="z"/>).</summary>
    /// <remarks>
    /// Unlike the two interpolated fields this one has no transition zone: it
    /// reads the enclosing cell's tag directly, and is disk outside the grid.
    /// </remarks>
    public GalaxyComponent ComponentAt(double x, double z)
    {
        // No half-cell shift here. Cell i covers [Origin + i·CellSize, Origin + (i+1)·CellSize),
        // so x = 0 falls in cell 128.
        double fx = Math.Floor((x - Origin) / CellSize);
        double fz = Math.Floor((z - Origin) / CellSize);
        if (fx < 0 || fz < 0 || fx >= Size || fz >= Size)
            return GalaxyComponent.Disk;
        return (GalaxyComponent)_component[(int)fz * Size + (int)fx];
    }

    private static int Index(int ix, int iz)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(ix);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(ix, Size);
        ArgumentOutOfRangeException.ThrowIfNegative(iz);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(iz, Size);
        // Row-major with z as the row, the same layout that Interpolate and ComponentAt index
        // directly.
        return iz * Size + ix;
    }

    private static double Interpolate(double[] values, double x, double z)
    {
        // Subtracting ½ puts cell centres on whole numbers: x = Origin + 256 gives fx = 0 and tx =
        // 0, so the result is cell 0's value exactly.
        double fx = (x - Origin) / CellSize - 0.5;
        double fz = (z - Origin) / CellSize - 0.5;
        double u = Math.Floor(fx);
        double w = Math.Floor(fz);
        double tx = fx - u;
        double tz = fz - w;
        // Past the outer centres both neighbours clamp to the same edge cell. For x = Origin, u =
        // −1 and tx = 0.5, but x0 = x1 = 0, so the edge value holds unmixed.
        int x0 = Clamp(u), x1 = Clamp(u + 1);
        // Rows are premultiplied by Size here, so the four reads below only add the column.
        int z0 = Clamp(w) * Size, z1 = Clamp(w + 1) * Size;
        double low = values[z0 + x0] * (1 - tx) + values[z0 + x1] * tx;
        double high = values[z1 + x0] * (1 - tx) + values[z1 + x1] * tx;
        return low * (1 - tz) + high * tz;
    }

    private static int Clamp(double i) => (int)Math.Min(Size - 1, Math.Max(0, i));
}
