using AlteTor.Workspace;
using Godot;
using Godot.Bridge;

namespace AlteTor.Game.Shell;

/// <summary>
/// Owns one peek loop and drives its intent. Nothing inside the mounted
/// workspace knows the overlay exists; this node reads the pointer, the
/// focus and the clock, and passes what it sees to the intent.
/// </summary>
public partial class PeekDriver : Node
{
    private ShellContext _shell = null!;
    private Control _origin = null!;
    private Window _window = null!;
    private ZoneSide? _focusSide;

    /// <summary>The intent this driver feeds; the cover reads its states.</summary>
    public PeekIntent Intent { get; private set; } = null!;

    /// <summary>
    /// Parks the whole loop by disabling this node's processing. Turning
    /// the pause on tells the intent the pointer has left.
    /// </summary>
    public bool Paused
    {
        get => ProcessMode == ProcessModeEnum.Disabled;
        set
        {
            // Setting the same value again returns early and never repeats PointerLeft.
            if (value == Paused)
            {
                return;
            }
            // Resuming uses Inherit rather than a fixed mode, so the driver again follows its
            // parent's processing mode.
            ProcessMode = value ? ProcessModeEnum.Disabled : ProcessModeEnum.Inherit;
            if (value)
            {
                // While disabled no motion reaches the intent, so it is told the pointer left
                // rather than keeping a stale inside position.
                Intent.PointerLeft(Now);
            }
        }
    }

    /// <summary>
    /// Attaches one loop to a work surface root that already exists (a
    /// test drives the workspace before binding it). Call exactly once,
    /// before the loop can play.
    /// </summary>
    public void Build(ShellContext shell, Control origin)
    {
        _shell = shell;
        _origin = origin;
        Name = "PeekDriver";

        Intent = new PeekIntent(shell.Layout, null);
        NodeBindings.Bind(this, Attach, Detach);
    }

    /// <summary>
    /// Passes pointer motion and left, right or middle button events on
    /// to the intent.
    /// </summary>
    public override void _Input(InputEvent @event)
    {
        switch (@event)
        {
            case InputEventMouseMotion motion:
                Moved(motion.Position, motion.ButtonMask);
                break;
            case InputEventMouseButton button
                when button.ButtonIndex is MouseButton.Left or MouseButton.Right
                    or MouseButton.Middle:
                Moved(button.Position, button.ButtonMask);
                break;
        }
    }

    /// <summary>
    /// Fires only the disclosure's own deadlines: a pace that was not due
    /// is not wasted.
    /// </summary>
    public override void _Process(double delta)
    {
        double now = Now;
        // Polled every frame as well as on the focus signal; the comparison in SyncFocus keeps the
        // two paths from reporting one change twice.
        SyncFocus(now);

        // With no deadline pending, or one still in the future, Tick is not called at all.
        if (Intent.NextDeadline is { } deadline && now >= deadline)
        {
            Intent.Tick(now);
        }
    }

    private double Now => _shell.Host.UiClock.Seconds;

    private void Moved(Vector2 position, MouseButtonMask buttons)
    {
        // The surface's own pixels in the layout's logical space, so the
        // loop sees the same hit test the cover paints with.
        Vector2 local = _origin.GetGlobalTransformWithCanvas().AffineInverse() * position;
        // Any held button counts as pressed.
        Intent.PointerMoved(new LogicalPoint(local.X, local.Y), buttons != 0ul, Now);
    }

    private void SyncFocus(double now)
    {
        ZoneSide? side = SideOf(_origin.GetViewport().GuiGetFocusOwner());
        if (side != _focusSide)
        {
            _focusSide = side;
            Intent.FocusChanged(side, now);
        }
    }

    private ZoneSide? SideOf(Control? control)
    {
        // The nearest matching ancestor wins; reaching the WorkspaceView ends the walk with no
        // side.
        for (Node? node = control; node is not null; node = node.GetParent())
        {
            switch (node)
            {
                case ZoneHandleView handle:
                    return handle.Side;
                case GroupView group:
                    return _shell.Layout.ZoneOf(group.GroupId);
                case WorkspaceView:
                    return null;
            }
        }
        return null;
    }

    private void OnFocusChanged(Control? control) => SyncFocus(Now);

    // `mouse_exited` means the pointer left the window.
    private void OnMouseExited() => Intent.PointerLeft(Now);

    private void Attach()
    {
        _window = _origin.GetWindow();
        _window.MouseExited += OnMouseExited;
        _origin.GetViewport().GuiFocusChanged += OnFocusChanged;
    }

    private void Detach()
    {
        // Detach can run before Attach has set the window.
        if (_window is not null)
        {
            _window.MouseExited -= OnMouseExited;
            // Cleared so a second Detach does not unsubscribe again.
            _window = null!;
        }
        _origin.GetViewport().GuiFocusChanged -= OnFocusChanged;
    }
}
