/*
 * Turns the default semantic palette into Godot colours for the engine's drawing code. Every
 * property reads Palette.Default at the moment it is read and converts the colour through ToGodot,
 * so each returned value matches what that palette holds at that time.
 */
using AlteTor.App.Theming;

namespace AlteTor.Game.Theme;

/// <summary>
/// The game's colours as engine colours, from the single semantic palette
/// (theme design §4.1).
/// </summary>
public static class GamePalette
{
    /// <summary>
    /// No colour is cached: each get builds a fresh Godot.Color value, which is cheap because
    /// Godot.Color is a struct.
    /// </summary>
    public static Godot.Color Background => ToGodot(Palette.Default.Background);
    public static Godot.Color Surface => ToGodot(Palette.Default.Surface);
    public static Godot.Color SurfaceOverStage => ToGodot(Palette.Default.SurfaceOverStage);
    public static Godot.Color Text => ToGodot(Palette.Default.Text);
    public static Godot.Color TextSecondary => ToGodot(Palette.Default.TextSecondary);
    public static Godot.Color TextMuted => ToGodot(Palette.Default.TextMuted);
    public static Godot.Color Accent => ToGodot(Palette.Default.Accent);
    public static Godot.Color OnAccent => ToGodot(Palette.Default.OnAccent);
    public static Godot.Color Warning => ToGodot(Palette.Default.Warning);
    public static Godot.Color AdminBand => ToGodot(Palette.Default.AdminBand);
    public static Godot.Color OnAdminBand => ToGodot(Palette.Default.OnAdminBand);
    public static Godot.Color Info => ToGodot(Palette.Default.Info);
    public static Godot.Color Line => ToGodot(Palette.Default.Line);
    public static Godot.Color LineStrong => ToGodot(Palette.Default.LineStrong);
    public static Godot.Color ControlBorder => ToGodot(Palette.Default.ControlBorder);

    /// <summary>The background colour at zero alpha.</summary>
    public static Godot.Color Transparent => ToGodot(Palette.Default.Background.WithAlpha(0));

    /// <summary>
    /// Each channel is cast to float and passed straight through, with no rescaling or clamping, so
    /// Rgba's channels must already be in the range Godot.Color expects.
    /// </summary>
    public static Godot.Color ToGodot(Rgba color) =>
        new((float)color.R, (float)color.G, (float)color.B, (float)color.A);

    /// <summary>The same colour at another alpha.</summary>
    public static Godot.Color WithAlpha(Godot.Color color, float alpha) => new(color, alpha);
}
