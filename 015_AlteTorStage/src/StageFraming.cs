using System.Runtime.CompilerServices;

namespace AlteTor.Stage;

/// <summary>A shift of the drawing, in window heights.</summary>
public readonly record struct FrameOffset(double X, double Y);

/// <summary>
/// Keeps the scene centred on the drawing area the stage is given. The target is an offset in window heights; the current
/// offset glides toward it.
/// </summary>
public sealed class StageFraming
{
    /// <summary>The glide from where the stage was framed to where it should be: short, so turning a window on is not something it waits for.</summary>
    public const double GlideSeconds = 0.2;

    /// <summary>
    /// False until the first Aim with a positive size. Until then, Held cannot block aiming.
    /// </summary>
    private bool _aimed;
    private FrameOffset _from;
    private double _elapsed;

    /// <summary>Where the glide has got to. The stage draws at this.</summary>
    public FrameOffset Offset { get; private set; }

    /// <summary>Where the glide is going. Aimed anew when the drawing area changes, which it does when the window is resized.</summary>
    public FrameOffset Target { get; private set; }

    /// <summary>Whether there is a glide in flight.</summary>
    public bool Moving => Offset != Target;

    /// <summary>Whether anything is holding the framing still. While something is, <see cref="Target"/> is left where it was.</summary>
    public bool Held { get; set; }

    /// <summary>
    /// Whether a new target is applied at once rather than glided towards.
    /// </summary>
    public bool ReducedMotion { get; set; }


    /// <summary>Aims at centring <paramref name="area"/>, or the whole window where that is empty.</summary>
    public void Aim(double width, double height, ViewRect area)
    {
        // Held only holds a framing that already exists, so the first aim always lands.
        if (width <= 0 || height <= 0 || (Held && _aimed))
            return;

        var a = area.IsEmpty ? new ViewRect(0, 0, width, height) : area;
        // Both axes are in window heights. X is negated and Y is not. In a 1000×500 window, an
        // area from 200 to 1000 is centred 100 px right of the window centre, so X is -0.2.
        var target = new FrameOffset(
             -((a.X + a.Width / 2 - width / 2) / height),
              (a.Y + a.Height / 2 - height / 2) / height);

        // An unchanged target leaves a glide in flight alone instead of restarting its clock.
        if (_aimed && target == Target)
            return;

        Target = target;

        if (!_aimed || ReducedMotion)
        {
            // First pass, or reduced motion: place without animating, so the stage never opens with a visible jump and a user
            // who has asked for less motion is not put through an unwanted movement.
            _aimed = true;
            Offset = target;
            return;
        }

        // Any move starts from where the glide has got to, so a resize in the middle of one redirects rather than snaps.
        _from = Offset;
        // The glide always takes the full 0.2 s from wherever it now is.
        _elapsed = 0;
    }

    /// <summary>Glides a little further. Advancing straight to the target under reduced motion makes this safe to call every frame.</summary>
    public void Advance(double seconds)
    {
        if (!Moving)
            return;

        _elapsed += seconds;
        // The 1e-9 lets frame times that sum to 0.2 finish here instead of leaving a sliver.
        // Setting Offset to exactly Target is what makes Moving false.
        if (ReducedMotion || _elapsed >= GlideSeconds - 1e-9)
        {
            Offset = Target;
            return;
        }

        // Interpolated from where the glide started, not from the previous frame, so the curve
        // stays the same.
        var eased = Smoothstep.Of(_elapsed / GlideSeconds);
        Offset = new FrameOffset(
            _from.X + (Target.X - _from.X) * eased,
            _from.Y + (Target.Y - _from.Y) * eased);
    }
}
