using System;
using AlteTor.Universe;

namespace AlteTor.Stage;

/// <summary>
/// The whole galaxy as one quad's texture: the density table's surface density on a
/// log scale, dyed by each cell's component.
/// </summary>
public static class GalaxyImpostor
{
    /// <summary>The side of the quad, in light-years.</summary>
    public const double SizeLy = 131072;

    /// <summary>How far the log scale lifts the faint end before brightness is mapped to 0..1.</summary>
    public const double Contrast = 1500;

    /// <summary>The texture cell a galaxy-frame x or z in light-years lands in, clamped to the texture.</summary>
    public static int CellOf(double ly) =>
        (int)Math.Clamp(Math.Floor((ly + 65536) / 512),
                        0, 255);

    /// <returns>256*256 RGB values, row-major, one row per z.</returns>
    public static float[] Pixels(DensityTable table)
    {
        ArgumentNullException.ThrowIfNull(table);

        // 256 x 256 texels of 3 floats each is 196,608 values. At 512 light-years a texel, the
        // side is 131,072 light-years.
        var pixels = new float[256 * 256 * 3];
        // An empty table leaves peak at 0 and the texture all black instead of dividing by zero.
        double peak = 0;
        for (int iz = 0; iz < 256; iz++)
            for (int ix = 0; ix < 256; ix++)
                peak = Math.Max(peak, table.Sigma(ix, iz));

        // Normalised to the texture's own peak even as a brightness, so the log handles a
        // big galaxy and a small one alike.
        double logMax = Math.Log(1 + Contrast);

        for (int iz = 0; iz < 256; iz++)
            for (int ix = 0; ix < 256; ix++)
            {
                // Log contrast: the galaxy is lit from the centre outwards, so a linear map
                // leaves the arms a black annulus around a blown-white core.
                double brightness = peak > 0
                    ? Math.Min(1, Math.Log(1 + Contrast * table.Sigma(ix, iz) / peak) / logMax)
                    : 0;
                // A gamma of 2.2 follows the log lift. A cell at 1% of peak maps to
                // log(16)/log(1501), about 0.379, then about 0.12.
                brightness = Math.Pow(brightness, 2.2);
                (double r, double g, double b) tint = Tint(table.Component(ix, iz));
                // Row-major by z, three floats per texel; Brightness reads with the same indexing.
                int cell = (iz * 256 + ix) * 3;
                pixels[cell] = (float)(brightness * tint.r);
                pixels[cell + 1] = (float)(brightness * tint.g);
                pixels[cell + 2] = (float)(brightness * tint.b);
            }

        return pixels;
    }

    /// <summary>The grey of one texel: the mean of its three channels.</summary>
    public static double Brightness(float[] pixels, int ix, int iz)
    {
        ArgumentNullException.ThrowIfNull(pixels);
        int cell = (iz * 256 + ix) * 3;
        return (pixels[cell] + pixels[cell + 1] + pixels[cell + 2]) / 3d;
    }

    /// <summary>The colour each component's density is dyed with.</summary>
    public static (double R, double G, double B) Tint(GalaxyComponent component) => component switch
    {
        GalaxyComponent.Core => (1.00, 0.80, 0.52),
        GalaxyComponent.Disk => (1.00, 0.66, 0.38),
        GalaxyComponent.Arm => (0.50, 0.68, 1.00),
        _ => (0.86, 0.86, 0.86),
    };
}
