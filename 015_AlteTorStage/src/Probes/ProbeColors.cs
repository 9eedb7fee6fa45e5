namespace AlteTor.Stage.Probes;

using AlteTor.Stage.Placeholder;

/// <summary>
/// Basic colours as canonical values, so the probe states what it draws rather than
/// spelling <c>1, 0, 0</c> a dozen times.
/// </summary>
public static class ProbeColors
{
    /// <summary>
    /// Channels run from 0 to 1. The primaries are full on one or two channels, and the ship tones
    /// are fractions.
    /// </summary>
    public static readonly Rgb Sky = new(0, 0, 0);
    public static readonly Rgb White = new(1, 1, 1);

    public static readonly Rgb ShipAmbient = new(0.25, 0.27, 0.30);
    public static readonly Rgb Hull = new(0.62, 0.64, 0.68);

    public static readonly Rgb ShipPoint = new(0.55, 0.75, 1);
    public static readonly Rgb Red = new(1, 0, 0);
    public static readonly Rgb Green = new(0, 1, 0);
    public static readonly Rgb Blue = new(0, 0, 1);
    public static readonly Rgb Yellow = new(1, 1, 0);
}
