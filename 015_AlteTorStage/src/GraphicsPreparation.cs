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
}
