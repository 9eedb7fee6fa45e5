using System;
using AlteTor.Universe;

namespace AlteTor.Stage;

/// <summary>
/// The fourth "show the plane" of the galaxy dive: vertical stalks from every
/// star down to the galactic plane. With the orthographic edge-on view the
/// stars already sit where they are, so the stalks are the whole trick — they
/// turn the one honest but flat picture into one a person reads as a volume.
///
/// Presentation only. The model stars do not move and the camera is not told —
/// the renderer picks this up exactly as it picks up reduced motion. A stalk is
/// as long as the star's own height, nothing invented.
/// </summary>
public sealed class HeightStalks
{
    /// <summary>
    /// Seconds the stalks take to grow or fold away. Short on purpose: the
    /// button is a choice, not a journey.
    /// </summary>
    public const double TurnSeconds = 0.3;

    /// <summary>
    /// Flipping this mid-turn leaves Alpha where it is, and the next Update heads back from there.
    /// </summary>
    public bool Shown { get; set; }

    /// <summary>
    /// 0 folded, 1 open — both where the choice was last left, so pressing the
    /// button again turns back from wherever it was.
    /// </summary>
    public double Alpha { get; private set; }

    /// <summary>
    /// Where a star's stalk meets the plane: straight down, nothing sideways.
    /// </summary>
    public static Double3 FootOf(in GalaxyStar star) => new(star.X, 0, star.Z);

    public void Update(double seconds, bool reducedMotion)
    {
        var target = Shown ? 1.0 : 0.0;

        // Reduced motion turns it outright — a person who asked for no
        // movement is not asked to wait for one.
        var step = reducedMotion ? 1 : Math.Clamp(seconds, 0, 1) / TurnSeconds;
        // Snaps to the target once it is within one step, so Alpha stays in [0, 1]. Seconds are
        // capped at one, so a stalled frame at most finishes the turn.
        Alpha = Math.Abs(target - Alpha) <= step
            ? target
            : Alpha + Math.Sign(target - Alpha) * step;
    }
}
