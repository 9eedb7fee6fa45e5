using AlteTor.Stage.Placeholder;
using Godot;

namespace AlteTor.Game.Stage;

/// <summary>
/// Converts the contract's colours to Godot colours with a given alpha.
/// </summary>
public static class StageColors
{
    /// <summary>
    /// Channels are cast, not scaled, so Rgb values must already be in Godot's 0–1 range.
    /// </summary>
    public static Color ToGodot(this Rgb rgb, float alpha = 1f)
        => new((float)rgb.R, (float)rgb.G, (float)rgb.B, alpha);
}
