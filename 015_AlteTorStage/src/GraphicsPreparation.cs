using AlteTor.Universe;

namespace AlteTor.Stage;

/// <summary>
/// The one-shot hitch a Quality change is allowed: graphics resources built on
/// first use rather than at start, with a notice shown before the first draw
/// and the previous tier kept on screen until it is done.
/// </summary>
public sealed class GraphicsPreparation
{
    public const int NoticeFrames = 2;
    public const double MinimumSeconds = 0.5;

    private QualityTier? _applied;
    private QualityTier? _pending;
    private int _frames;
    private double _shown;

    public bool Preparing { get; private set; }

    /// <summary>
    /// Called once a frame with the tier the player chose; answers the tier to apply now, or
    /// null to keep the one on screen.
    /// </summary>
    /// <param name="tier">The chosen tier.</param>
    /// <param name="holding">Whether the stage is still warming up the last tier applied.</param>
    /// <param name="delta">Seconds since the last call.</param>
    public QualityTier? Next(QualityTier tier, bool holding, double delta)
    {
        // The first tier has no previous picture to keep, so it applies at once.
        if (_applied is not { } applied)
        {
            _applied = tier;
            return tier;
        }

        if (tier == applied)
        {
            // Nothing to build: the notice stays up only while the applied tier warms up.
            _pending = null;
            Preparing = Preparing && holding;
            return null;
        }

        // A new choice shows the notice and starts its count again.
        if (_pending != tier)
        {
            _pending = tier;
            _frames = 0;
            _shown = 0;
            Preparing = true;
            return null;
        }

        // The notice must have been drawn for NoticeFrames and on screen for MinimumSeconds
        // before the hitch.
        _frames++;
        _shown += delta;
        if (_frames < NoticeFrames || _shown < MinimumSeconds)
            return null;
        _applied = tier;
        _pending = null;
        return tier;
    }
}
