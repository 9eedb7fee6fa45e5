using System;

namespace AlteTor.Stage;

/// <summary>
/// The two-level codec: local detail over the base mass, and above it the
/// whole universe as a loadable cloud. The levels are plain data so a view can
/// act without holding the universe loaded — sectors load only while a level
/// that wants data is on. The result is pure; <see cref="Update"/> is the only
/// stateful step. Hysteresis splits each crossing into a separate enter and
/// leave threshold, so a camera resting at a boundary cannot have load sectors
/// pop on every orbit.
/// </summary>
public sealed class GalaxyLevels
{
    // Pixels a box-sized object spans, entering and leaving.
    public const double LocalOnPx = 64, LocalOffPx = 40;
    /// <summary>
    /// Cloud turns on at 2.5 px and off only below 1.5 px. Between the two, it keeps whatever state
    /// it already had.
    /// </summary>
    public const double CloudOnPx = 2.5, CloudOffPx = 1.5;

    // The point impostor underneath a sector it has not yet resolved.
    public const double ImpostorFadeFromPx = 3, ImpostorFadeToPx = 10;

    // Jump links, beyond a single star's inspection.
    public const double LinksFromPx = 30, LinksToPx = 120;

    // Background web density, which is the same statistic two orders out.
    public const double WebOffFromPx = 600, WebOffToPx = 2400;

    /// <summary>
    /// Fade time when the view is not reduced: both levels, all factors.
    /// </summary>
    public const double FadeSeconds = 0.25;

    public bool Local { get; private set; }
    public bool Cloud { get; private set; }

    public double LocalAlpha { get; private set; }
    public double CloudAlpha { get; private set; }

    /// <summary>
    /// Pixels a sector box spans at the given distance — the driver for
    /// both levels.
    /// </summary>
    public static double SectorPixels(double distanceM, double pxPerRad) =>
        (6.054867502451712e+17 / Math.Max(distanceM, 1)) * pxPerRad;

    /// <summary>
    /// How visible the cloud point impostor stays, with its factors
    /// multiplied by this — one is "what the mass says", zero is none.
    /// </summary>
    public static double ImpostorAlpha(double sectorPx) =>
        1 - Smoothstep.Between(ImpostorFadeFromPx, ImpostorFadeToPx, sectorPx);

    /// <summary>
    /// This is the product of a rise over 30–120 px and the web's fall over 600–2400 px. Links
    /// therefore fade in first and later fade out with the web.
    /// </summary>
    public static double LinkAlpha(double rangePx) =>
        Smoothstep.Between(LinksFromPx, LinksToPx, rangePx) * WebAlpha(rangePx);

    public static double WebAlpha(double rangePx) =>
        1 - Smoothstep.Between(WebOffFromPx, WebOffToPx, rangePx);

    public void Update(double sectorPx, double seconds, bool reducedMotion)
    {
        // A NaN or infinite size leaves both levels and both alphas exactly as they were, so the
        // fade does not advance that frame.
        if (!double.IsFinite(sectorPx))
        {
            return;
        }

        // Once Local is on, it stays on down to 40 px. Once it is off, it needs 64 px to come
        // back. Between those sizes the previous state holds.
        Local = Local ? sectorPx >= LocalOffPx : sectorPx >= LocalOnPx;
        Cloud = Cloud ? sectorPx >= CloudOffPx : sectorPx >= CloudOnPx;

        // Reduced motion fades nothing at all, both levels and every factor.
        var step = reducedMotion ? 1 : Math.Clamp(seconds, 0, 1) / FadeSeconds;
        // With seconds clamped to [0, 1], a 16 ms frame moves alpha by 0.064. A long stall moves
        // it by up to 4, which Toward turns into landing on the target.
        LocalAlpha = Toward(LocalAlpha, Local ? 1 : 0, step);
        CloudAlpha = Toward(CloudAlpha, Cloud ? 1 : 0, step);
    }

    /// <summary>
    /// Moves by at most step and lands exactly on the target when it is within reach, so alpha
    /// never overshoots 0 or 1.
    /// </summary>
    private static double Toward(double value, double target, double step) =>
        Math.Abs(target - value) <= step
            ? target
            : value + Math.Sign(target - value) * step;
}
