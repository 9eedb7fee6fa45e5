using Godot;

namespace AlteTor.Game.Shell;

/// <summary>
/// The press-and-drag detail two windowed drags' begin events share: remember the
/// press, and once the pointer has actually travelled past <see cref="Threshold"/> take
/// the drag-and-drop grant from <see cref="ShellDrags"/> exactly once. A tab drag hauls
/// the tab out of a group, a window drag moves the window, each on its own owner.
/// A still press never starts a drag, and <see cref="Release"/> always settles: a drag
/// that was begun is ended on its owner.
/// </summary>
public sealed class PressDrag
{
    /// <summary>The travel past which a press becomes a drag, in pixels.</summary>
    public const float Threshold = 5;

    private readonly ShellDrags _drags;
    private readonly Control _owner;
    private Vector2 _pressAt;

    public PressDrag(ShellDrags drags, Control owner)
    {
        _drags = drags;
        _owner = owner;
    }

    /// <summary>Whether a press is counted; nothing moves while it is not.</summary>
    public bool Pressed { get; private set; }

    /// <summary>Whether the pointer has travelled far enough for the press to have been a drag.</summary>
    public bool Dragging { get; private set; }

    /// <summary>A fresh press: counted, with nothing begun yet, from where the pointer grabbed it.</summary>
    public void Press(Vector2 globalAt)
    {
        Pressed = true;
        Dragging = false;
        _pressAt = globalAt;
    }

    /// <summary>
    /// Reads a motion event for a counted press. Nothing when no press is counted, and
    /// nothing once the left button is no longer held: its release was never delivered,
    /// so the press is settled here. Otherwise the distance from the press to the
    /// motion, once it passes <see cref="Threshold"/>, starting the drag through
    /// <paramref name="begin"/> (whose return is the end notification to remember);
    /// nothing while the drag is no longer this owner's.
    /// </summary>
    public Vector2? Moved(InputEventMouseMotion motion, System.Func<System.Action> begin)
    {
        System.ArgumentNullException.ThrowIfNull(motion);
        System.ArgumentNullException.ThrowIfNull(begin);

        if (!Pressed)
            return null;
        // A motion without the left button means the release was missed. Release settles the press
        // and ends the drag on the owner if one was begun.
        if (((long) motion.ButtonMask & (long) MouseButtonMask.Left) == 0)
        {
            Release();
            return null;
        }

        var delta = motion.GlobalPosition - _pressAt;
        if (!Dragging)
        {
            // Travel is the straight-line length. A move of (3, 4) is exactly 5 and starts the
            // drag, while (3, 3), about 4.24, stays a press.
            if (delta.Length() < Threshold)
                return null;

            // Dragging is set before begin runs, so begin is called at most once per press.
            Dragging = true;
            _drags.Begin(_owner, begin());
        }
        else if (!_drags.Owns(_owner))
        {
            // The drag vanished without its end being delivered: the owner's stale press
            // is no reason to keep tracking what must not move.
            return null;
        }

        // The delta is measured from the press point, not from the previous motion.
        return delta;
    }

    /// <summary>
    /// Settles the press at a release: gives back the drag it started if it had, and
    /// reports whether one just ended, so the owner can finish what only a drag
    /// finishes (a window's free-floating drop, a tab's flow back into the group).
    /// </summary>
    public bool Release()
    {
        // The drag state is read before it is cleared, so the caller learns whether a drag ended.
        var ended = Dragging;
        if (ended)
            _drags.End(_owner);

        Pressed = false;
        Dragging = false;

        return ended;
    }
}
