using AlteTor.Universe;

namespace AlteTor.Stage.Placeholder;

/// <summary>A flat, screen-independent colour. The stage's own type — it ships to the browser as JSON.</summary>
public readonly record struct Rgb(double R, double G, double B)
{
    /// <summary>A packed 0xRRGGBB as a colour.</summary>
    public static Rgb Hex(int value) =>
            new(((value >> 16) & 0xFF) / 255.0, ((value >> 8) & 0xFF) / 255.0, (value & 0xFF) / 255.0);

    /// <summary>The same colour scaled by a brightness.</summary>
    public Rgb Times(double k) => new(this.R * k, this.G * k, this.B * k);
}

/// <summary>How to paint one body: which patch of the body texture to use, and the look knobs.</summary>
public sealed record BodyLook(
    int Shader,
    IReadOnlyList<Rgb> Palette,
    double CloudCover,
    double Craters,
    double CapStart,
    bool Atmosphere,
    double SeaLevel,
    double Bands,
    Rgb Marker);

/// <summary>
/// The placeholder look for each body class.
/// </summary>
public static class BodyLooks
{
    /// <summary>The look for one body class; <c>Shader</c> is an index into the body texture's shaders.</summary>
    public static BodyLook For(BodyKind kind) => kind switch
    {
        BodyKind.Rocky => new(
            Shader: 0, // variegated · craters surface gradient
            Palette:
            [
                Rgb.Hex(0x6F665C), Rgb.Hex(0x9A8F80), Rgb.Hex(0xC9BFAE), Rgb.Hex(0xC9BFAE)
            ],
            CloudCover: 0, Craters: 1.0, CapStart: 1.5, false, SeaLevel: 0.5, 0, Rgb.Hex(0xB8AD9C)),
        BodyKind.Terran => new(
            Shader: 3, // terrestrial · continents, ocean glint, clouds
            Palette:
            [
                Rgb.Hex(0x0B2A5C), Rgb.Hex(0x1F5F9E), Rgb.Hex(0x4D7A3A), Rgb.Hex(0x8C8458)
            ],
            CloudCover: 0.56, Craters: 0, CapStart: 0.94, true, SeaLevel: 0.515, 0, Rgb.Hex(0x6FA8E6)),
        BodyKind.Desert => new(
            Shader: 1, // desert · marbled bands, dark specks
            Palette:
            [
                Rgb.Hex(0x6B2A1A), Rgb.Hex(0xA8492B), Rgb.Hex(0xD98256), Rgb.Hex(0xD98256)
            ],
            CloudCover: 0.08, Craters: 0.15, CapStart: 0.92, false, SeaLevel: 0.5, 0, Rgb.Hex(0xD98256)),
        BodyKind.Ice => new(
            Shader: 4, // frozen · cracked pale crust, bluish caps
            Palette:
            [
                Rgb.Hex(0x8FB3CF), Rgb.Hex(0xCFE2EF), Rgb.Hex(0xF4F9FC), Rgb.Hex(0xF4F9FC)
            ],
            CloudCover: 0, Craters: 0.6, CapStart: 1.5, false, SeaLevel: 0.5, 0, Rgb.Hex(0xCFE2EF)),
        BodyKind.GasGiant => new(
            Shader: -1, // no crust texture — banded procedurally
            Palette:
            [
                Rgb.Hex(0x8C5A3C), Rgb.Hex(0xB07A4F), Rgb.Hex(0xD8C3A0), Rgb.Hex(0xF1E6D0)
            ],
            CloudCover: 0, Craters: 0, CapStart: 1.5, false, SeaLevel: 0.5, Bands: 7, Rgb.Hex(0xD8B48A)),
        BodyKind.IceGiant => new(
            Shader: -1,
            Palette:
            [
                Rgb.Hex(0x1D347A), Rgb.Hex(0x2A4CA3), Rgb.Hex(0x3D6BD1), Rgb.Hex(0x7AA6F0)
            ],
            CloudCover: 0, Craters: 0, CapStart: 1.5, false, SeaLevel: 0.5, Bands: 5, Rgb.Hex(0x7AA6F0)),
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null),
    };

    /// <summary>A star's body colour by its class (hot to cool).</summary>
    public static Rgb StarColor(StarClass starClass) => starClass switch
    {
        StarClass.OB => new(0.66, 0.78, 1.00),
        StarClass.G => new(1.00, 0.93, 0.78),
        StarClass.K => new(1.00, 0.74, 0.45),
        _ => new(1.00, 0.52, 0.36), // M
    };

    /// <summary>A star's brightness knob — how far the glow's "bright limit" is pushed.</summary>
    public static double StarLuminosity(StarClass starClass) => starClass switch
    {
        StarClass.OB => 30,
        StarClass.G => 1,
        StarClass.K => 0.4,
        _ => 0.08, // M
    };

    /// <summary>
    /// A star's emission colour from its surface temperature, a curve fit of the black-body colour,
    /// normalised so it colours without blowing the pixel out.
    /// </summary>
    public static Rgb BlackBody(double kelvin)
    {
        // The fit works in hundreds of kelvin. Clamping to 1000 to 40000 K keeps t between 10 and
        // 400, so every Log and Pow below gets a positive argument.
        double t = Math.Clamp(kelvin, 1000, 40000) / 100.0;

        // Up to 6600 K red stays at 255; above it, t - 60 is positive.
        double red = t <= 66 ? 255 : 329.698727446 * Math.Pow(t - 60, -0.1332047592);
        double green = t <= 66
            ? (99.4708025861 * Math.Log(t)) - 161.1195681661
            : 288.1221695283 * Math.Pow(t - 60, -0.0755148492);
        // At or below 1900 K blue is zero, which also keeps Log(t - 10) away from zero.
        double blue = t >= 66 ? 255 : t <= 19 ? 0 : (138.5177312231 * Math.Log(t - 10)) - 305.0447927307;

        // The fitted curves can fall outside 0 to 255, so each channel is clamped.
        red = Math.Clamp(red, 0, 255);
        green = Math.Clamp(green, 0, 255);
        blue = Math.Clamp(blue, 0, 255);

        // Red is 255 up to 6600 K and blue is 255 above it, so the divisor is never zero and the
        // brightest channel comes out as 1. Brightness is left to StarLuminosity. Example: 5800 K
        // gives about (1, 0.95, 0.91).
        double brightest = Math.Max(red, Math.Max(green, blue));
        return new(red / brightest, green / brightest, blue / brightest);
    }
}
