using AlteTor.Core;
using AlteTor.Stage;
using AlteTor.Universe;
using Color = AlteTor.Contracts.Design.Tokens.Color;

namespace AlteTor.App.Theming;

/// <summary>The still stage sources, rendered as pixel buffers.</summary>
public static class StageFrames
{
    /// <summary>Every frame a still can hold, in the order diagnostics cycle them.</summary>
    public static IReadOnlyList<StageFrame> All { get; } = Enum.GetValues<StageFrame>();

    /// <summary>
    /// One RGBA8888 pixel buffer for <paramref name="frame"/>, alpha always 255. Every
    /// colour comes from a token as a 0–1 double.
    /// </summary>
    public static byte[] Pixels(StageFrame frame, int width, int height)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        var pixels = new byte[width * height * 4];
        var background = Rgba.From(Color.Bg);
        var white = Rgba.From(Color.White);
        // Half the shorter side, so d reaches 1 at the middle of the nearer edges and goes past it
        // toward the corners, about 1.41 on a square.
        var radius = Math.Min(width, height) / 2d;

        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var d = Distance(x, y, width, height) / radius;
                var colour = frame switch
                {
                    StageFrame.WhiteBlowOut => white,
                    StageFrame.BrightStar => Mix(background, white, Star(d)),
                    StageFrame.BattleFlash => Flash(background, white, d),
                    _ => background,
                };
                Write(pixels, (y * width + x) * 4, colour);
            }
        }

        // Dense star field takes the background in the switch above, so its specks must be drawn
        // after that pass to land on top.
        if (frame == StageFrame.DenseStarField)
            Stars(pixels, width, height, white);
        return pixels;
    }

    /// <summary>
    /// Full white out to d 0.1, then 0.01/d² (0.25 at d 0.2), faded linearly to nothing between d 1
    /// and 1.5.
    /// </summary>
    static double Star(double d) => d <= 0.1
        ? 1d
        : Math.Min(1d, 0.01 / (d * d)) * Math.Clamp((1.5 - d) / 0.5, 0d, 1d);

    /// <summary>
    /// A decaying burst: white → amber → danger → the background.
    /// </summary>
    static Rgba Flash(Rgba background, Rgba white, double d)
    {
        var amber = Rgba.From(Color.Amber);
        var danger = Rgba.From(Color.Neg);
        // Each band starts on the colour the previous one ended on, so there are no seams; from d
        // 1.2 outward, corners included, it is the background.
        return d < 0.15 ? white
            : d < 0.4 ? Mix(white, amber, (d - 0.15) / 0.25)
            : d < 0.7 ? Mix(amber, danger, (d - 0.4) / 0.3)
            : d < 0.8 ? danger
            : d < 1.2 ? Mix(danger, background, (d - 0.8) / 0.4)
            : background;
    }

    /// <summary>
    /// Deterministic specks (Mulberry32, seed 24301), one for every 40 pixels, layered
    /// over the background.
    /// </summary>
    static void Stars(byte[] pixels, int width, int height, Rgba white)
    {
        var cyan = Rgba.From(Color.Cyan);
        // A fixed seed and exactly five draws per speck in this order give the same field for the
        // same size; adding or reordering a draw moves every later speck.
        var random = new Mulberry32(24301);
        // Integer division: 100×100 gives 250 specks, and fewer than 40 pixels gives none.
        var count = width * height / 40;
        for (var s = 0; s < count; s++)
        {
            var x = (int)(random.Next() * width);
            var y = (int)(random.Next() * height);
            var size = random.Next() < 0.2 ? 2 : 1;
            var tint = Mix(white, cyan, random.Next() * 0.6);
            var brightness = 0.5 + random.Next() * 0.5;
            // Mixed from the background, not from the pixel beneath, so an overlapping speck
            // replaces an earlier one instead of brightening it.
            var colour = Mix(Rgba.From(Color.Bg), tint, brightness);
            // These bounds checks clip a 2×2 speck that starts on the last row or column.
            for (var dy = 0; dy < size && y + dy < height; dy++)
            for (var dx = 0; dx < size && x + dx < width; dx++)
                Write(pixels, ((y + dy) * width + x + dx) * 4, colour);
        }
    }

    static double Distance(int x, int y, int width, int height)
    {
        // Measuring from pixel centres keeps the picture symmetric: with width 4, columns 0 and 3
        // both sit 1.5 from the centre.
        var dx = x + 0.5 - width / 2d;
        var dy = y + 0.5 - height / 2d;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    static Rgba Mix(Rgba from, Rgba to, double t)
    {
        // Clamping stops t from extrapolating past either colour; the result is always fully
        // opaque.
        t = Math.Clamp(t, 0d, 1d);
        return new(
            from.R + (to.R - from.R) * t,
            from.G + (to.G - from.G) * t,
            from.B + (to.B - from.B) * t,
            1d);
    }

    /// <summary>Writes the colour's channels at <paramref name="at"/>, with alpha 255.</summary>
    static void Write(byte[] pixels, int at, Rgba colour)
    {
        pixels[at] = Byte(colour.R);
        pixels[at + 1] = Byte(colour.G);
        pixels[at + 2] = Byte(colour.B);
        pixels[at + 3] = 255;
    }

    /// <summary>Clamp, scale and round — a half rounds away from zero (127.5 → 128, not 127).</summary>
    static byte Byte(double channel) =>
        (byte)Math.Round(Math.Clamp(channel, 0d, 1d) * 255d, MidpointRounding.AwayFromZero);
}
