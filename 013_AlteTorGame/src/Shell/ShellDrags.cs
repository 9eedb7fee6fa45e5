using Godot;

namespace AlteTor.Game.Shell;

/// <summary>One gesture at a time — an escape between two gestures has nothing to cancel, and the second must not rewind the first.</summary>
public sealed class ShellDrags
{
    Control? _owner;
    Action? _cancel;

    /// <summary>
    /// A freed or detached owner counts as no gesture.
    /// </summary>
    public bool Active => _owner is { } owner && GodotObject.IsInstanceValid(owner) && owner.IsInsideTree();
    public bool Cancelled { get; private set; }

    public bool Owns(Control owner) => Active && _owner == owner;

    public void Begin(Control owner, Action? cancel = null)
    {
        ArgumentNullException.ThrowIfNull(owner);
        _owner = owner;
        _cancel = cancel;
        Cancelled = false;
    }

    public void End(Control owner)
    {
        // A late End from an earlier owner leaves a newer gesture in place.
        if (_owner == owner) { _owner = null; _cancel = null; }
    }

    /// <summary>True while a gesture was in flight — one escape cancels one gesture.</summary>
    public bool Cancel()
    {
        if (!Active) { _owner = null; _cancel = null; return false; }
        var cancel = _cancel;
        // Cleared before the callback runs, so a callback that begins a new gesture keeps it.
        _owner = null;
        _cancel = null;
        Cancelled = true;
        cancel?.Invoke();
        return true;
    }

    /// <summary>The widget clears the latch as the next gesture begins.</summary>
    public void Released() => Cancelled = false;
}
