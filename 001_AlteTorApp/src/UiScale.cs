namespace AlteTor.App;

/// <summary>
/// How large the interface is drawn on a monitor: the operating system's own scale for that monitor, times the player's
/// interface scale.
/// </summary>
public static class UiScale
{
    /// <summary>The pixel density the operating systems call 100 %.</summary>
    private const double BaseDpi = 96;

    /// <summary>
    /// A monitor's own scale. macOS and Wayland report it as the screen's scale; Windows only through the monitor's
    /// density, which follows the display setting (120 dpi is 125 %); X11 through a density measured from the panel,
    /// taken to the nearest quarter and never below 1. Anything else (headless) is 1.
    /// </summary>
    public static double OsScale(string displayServer, float screenScale, int dpi) => displayServer switch
    {
        "macOS" or "Wayland" => screenScale > 0 ? screenScale : 1,
        "Windows" => dpi > 0 ? dpi / BaseDpi : 1,
        "X11" => dpi > 0 ? Math.Max(1, Math.Round(dpi / BaseDpi * 4) / 4) : 1,
        _ => 1,
    };

    /// <summary>The window's content scale: a monitor scale of 1.5 under an interface scale of 1.25 gives 1.875.</summary>
    public static double ContentScale(double osScale, double interfaceScale) => osScale * interfaceScale;
}
