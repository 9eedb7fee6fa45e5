namespace AlteTor.App.Harness;
/// <summary>A rectangle of pixels, such as an area left out of a comparison.</summary>
public readonly record struct PixelRect(int X, int Y, int Width, int Height)
{
    /// <summary>True when the point lies inside (inclusive start, exclusive end).</summary>
    public bool Contains(int x, int y) =>
        x >= X && y >= Y && x < X + Width && y < Y + Height;
}
/// <summary>One RGBA pixel.</summary>
public readonly record struct Pixel(byte R, byte G, byte B, byte A = 255);
/// <summary>
/// A straight RGBA read-out of a capture, 4 bytes per pixel, row by row, that owns
/// its bytes and can set one pixel at a time.
/// </summary>
public sealed class PixelImage
{
    private readonly byte[] _rgba;
    /// <param name="width">Pixels across, positive.</param>
    /// <param name="height">Pixels down, positive.</param>
    /// <param name="rgba">Row-major RGBA; must be exactly 4 * width * height bytes.</param>
    public PixelImage(int width, int height, byte[] rgba)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        ArgumentNullException.ThrowIfNull(rgba);
        // The product is taken in long, so a width and height whose byte count overflows int
        // cannot pass as a matching length.
        if (rgba.Length != (long)width * height * 4)
        {
            throw new ArgumentException(
                $"A {width}x{height} image needs {width * height * 4} bytes, not {rgba.Length}.",
                nameof(rgba));
        }
        Width = width;
        Height = height;
        // The array is kept, not copied, so later writes by the caller show through this image and
        // through Rgba.
        _rgba = rgba;
    }
    /// <summary>Pixels across.</summary>
    public int Width { get; }
    /// <summary>Pixels down.</summary>
    public int Height { get; }
    /// <summary>The whole image, so two captures can be compared without copying.</summary>
    public ReadOnlySpan<byte> Rgba => _rgba;
    /// <summary>The pixel at (x, y).</summary>
    /// <exception cref="ArgumentOutOfRangeException">The coordinate is off the image.</exception>
    public Pixel this[int x, int y]
    {
        get
        {
            var at = Offset(x, y);
            return new Pixel(_rgba[at], _rgba[at + 1], _rgba[at + 2], _rgba[at + 3]);
        }
        set
        {
            var at = Offset(x, y);
            _rgba[at] = value.R;
            _rgba[at + 1] = value.G;
            _rgba[at + 2] = value.B;
            _rgba[at + 3] = value.A;
        }
    }
    /// <summary>An image of one solid colour.</summary>
    public static PixelImage Filled(int width, int height, Pixel colour)
    {
        var image = new PixelImage(width, height, new byte[width * height * 4]);
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                image[x, y] = colour;
            }
        }
        return image;
    }
    /// <summary>A deep copy, so the original frame can keep moving.</summary>
    public PixelImage Copy() => new PixelImage(Width, Height, (byte[])_rgba.Clone());
    /// <summary>
    /// Each coordinate is bounded on its own because an overrun would otherwise wrap. At width 10,
    /// (10, 0) gives byte 40, the same as (0, 1).
    /// </summary>
    private int Offset(int x, int y)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(x);
        ArgumentOutOfRangeException.ThrowIfNegative(y);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(x, Width);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(y, Height);
        return (y * Width + x) * 4;
    }
}
