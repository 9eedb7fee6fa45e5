using AlteTor.Game.Input;
using AlteTor.Game.Shell;
using AlteTor.Game.Theme;
using AlteTor.Workspace;
using Godot;

namespace AlteTor.Game.Kit;

/// <summary>
/// Where the game draws its modals and popups, above the scene.
///
/// What is open forms a stack, and the newest layer is the one that answers input. Open controls return to
/// the focus that was showing when they opened; popups close on their own when the window's size changes.
/// The host's theme is passed down to every layer as it opens and whenever it changes.
///
/// <para>Hover hints are carried by <see cref="Tooltips"/> over a layer of their own that stays on top.</para>
/// </summary>
public partial class KitOverlay : CanvasLayer
{
    public const int CanvasIndex = 70;

    private readonly List<Entry> _entries = [];
    private readonly Control _tooltipLayer = new()
    {
        Name = "Tooltips",
        MouseFilter = Control.MouseFilterEnum.Ignore
    };

    private TooltipHost? _tooltips;

    private int _modals;
    private Viewport? _window;
    private Control? _host;

    public KitOverlay()
    {
        _tooltipLayer.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(_tooltipLayer);

        this.Bind(Attach, Detach);
    }

    /// <summary>Raised after layers have closed.</summary>
    public event Action? Changed;

    /// <summary>
    /// A copy, so closing layers while iterating it is allowed.
    /// </summary>
    public IReadOnlyList<Control> Open => [.. _entries.Select(entry => entry.Content)];

    public bool ModalOpen => _modals > 0;

    public TooltipHost Tooltips => _tooltips ??= new TooltipHost(this, _tooltipLayer);

    /// <summary>The visible rect of the viewport the overlay draws in.</summary>
    public LogicalRect Bounds
    {
        get
        {
            Rect2 rect = GetViewport().GetVisibleRect();
            return new LogicalRect(rect.Position.X, rect.Position.Y, rect.Size.X, rect.Size.Y);
        }
    }

    /// <summary>
    /// The overlay that belongs to whatever this node hangs under, drawn above everything below it.
    ///
    /// Created on first call and kept under the host from then on.
    /// </summary>
    public static KitOverlay Of(Node node)
    {
        KitOverlay? existing = Find(node);
        if (existing != null)
        {
            return existing;
        }

        KitOverlay overlay = new()
        {
            Name = "KitOverlay",
            Layer = CanvasIndex
        };
        HostOf(node).AddChild(overlay);

        return overlay;
    }

    /// <summary>
    /// The layer <paramref name="node"/> sits in when it is shown through an overlay — <c>null</c>
    /// when it is drawn by an ordinary parent, which is the common case.
    /// </summary>
    public static Control? LayerOf(Node node)
    {
        for (Node? at = node; at != null; at = at.GetParent())
        {
            // Also matches the tooltip layer, since it is a direct Control child as well.
            if (at.GetParent() is KitOverlay && at is Control control)
            {
                return control;
            }
        }

        return null;
    }

    /// <summary>Same lookup, without creating one — for cleanup and for asking whether anything is open.</summary>
    public static KitOverlay? Find(Node node)
    {
        Node host = HostOf(node);

        for (int index = 0, count = host.GetChildCount(); index < count; index++)
        {
            // Internal children are not counted. The first overlay found is the one used.
            if (host.GetChild(index, false) is KitOverlay overlay)
            {
                return overlay;
            }
        }

        return null;
    }

    private static Node HostOf(Node node)
    {
        ArgumentNullException.ThrowIfNull(node);

        Node above = node;

        while (true)
        {
            Node? parent = above.GetParent();

            // Stops at the node just below a Window, or at the root, so every node under that host
            // shares one overlay.
            if (parent == null || parent is Window)
            {
                break;
            }

            above = parent;
        }

        return above;
    }

    private void Attach()
    {
        _window = GetViewport();
        _window.SizeChanged += ClosePopups;

        _host = GetParent() as Control;
        if (_host != null)
        {
            // Theme changes are followed only when the parent is a Control.
            _host.ThemeChanged += PassTheme;
        }

        PassTheme();
    }

    private void Detach()
    {
        if (_window != null)
        {
            _window.SizeChanged -= ClosePopups;
            _window = null;
        }

        if (_host != null)
        {
            _host.ThemeChanged -= PassTheme;
            _host = null;
        }
    }

    private void PassTheme()
    {
        // A CanvasLayer is not a Control, so the layers under it do not inherit the host's theme
        // by themselves. The nearest Control or Window theme above is set on each of them.
        Godot.Theme? theme = Inherited(GetParent());

        _tooltipLayer.Theme = theme;

        foreach (Entry entry in _entries)
        {
            entry.Layer.Theme = theme;
        }
    }

    private static Godot.Theme? Inherited(Node node)
    {
        for (Node? at = node; at != null; at = at.GetParent())
        {
            if (at is Control control && control.Theme != null)
            {
                return control.Theme;
            }

            if (at is Window window && window.Theme != null)
            {
                return window.Theme;
            }
        }

        return null;
    }

    /// <summary>
    /// Layer it over everything. A modal closes the open popups first and draws a scrim; a popup only floats.
    ///
    /// <paramref name="from"/> is the control that opened it. When that is itself one of the open controls,
    /// the new layer lets the mouse through to it.
    /// </summary>
    public void Show(Control content, OverlayKind kind, Action? dismissed = null, Control? from = null)
    {
        ArgumentNullException.ThrowIfNull(content);

        if (kind == OverlayKind.Modal)
        {
            // A modal never sits under a popup.
            ClosePopups();
        }

        Tooltips.Hide();

        // Read before the new layer goes in, so this is the focus to return to on close.
        Control? returnFocus = GetViewport().GuiGetFocusOwner();

        Control wrapper = new()
        {
            Name = kind == OverlayKind.Modal ? "Modal" : "Popup",
            Theme = Inherited(GetParent()),
            MouseFilter = from != null && _entries.Any(a => a.Content == from)
                ? Control.MouseFilterEnum.Ignore
                : Control.MouseFilterEnum.Stop
        };
        wrapper.SetAnchorsPreset(Control.LayoutPreset.FullRect);

        if (kind == OverlayKind.Modal)
        {
            ColorRect scrim = new()
            {
                Name = "Scrim",
                MouseFilter = Control.MouseFilterEnum.Ignore
            };
            scrim.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            scrim.Color = scrim.GetThemeColor(ThemeKeys.Scrim, ThemeKeys.Palette);

            wrapper.AddChild(scrim);
            wrapper.ThemeChanged += () => scrim.Color = scrim.GetThemeColor(ThemeKeys.Scrim, ThemeKeys.Palette);
        }

        Entry entry = new(wrapper, content, kind, dismissed, returnFocus);
        wrapper.GuiInput += (input) => Outside(entry, input);

        wrapper.AddChild(content);
        AddChild(wrapper);

        if (wrapper.GetNodeOrNull<ColorRect>("Scrim") is { } added)
        {
            added.Color = added.GetThemeColor(ThemeKeys.Scrim, ThemeKeys.Palette);
        }

        // Back on top — nothing stays in front of the hints.
        MoveChild(_tooltipLayer, -1);

        _entries.Add(entry);

        if (kind == OverlayKind.Modal)
        {
            _modals++;
        }
    }

    public bool IsOpen(Control content) => _entries.Any(entry => entry.Content == content);

    public void Close(Control content)
    {
        int index = _entries.FindIndex(entry => entry.Content == content);

        if (index < 0)
        {
            return;
        }

        // Taken from the lowest layer being closed, so the focus goes back to where it stood
        // before any of the closed layers opened.
        Control? returnFocus = _entries[index].ReturnFocus;

        // Popups always sit above the modal they open over, so closing one goes through everything
        // opened after it.
        for (int i = _entries.Count - 1; i >= index; i--)
        {
            Entry entry = _entries[i];
            _entries.RemoveAt(i);

            if (entry.Kind == OverlayKind.Modal)
            {
                _modals--;
            }

            // Detached first so that freeing the wrapper does not free the caller's content along
            // with it.
            entry.Layer.RemoveChild(entry.Content);
            entry.Layer.QueueFree();
        }

        Tooltips.Hide();

        // Back to where the focus stood before this layer opened, if that is still there to take it.
        if (returnFocus != null && GodotObject.IsInstanceValid(returnFocus) && returnFocus.IsVisibleInTree())
        {
            returnFocus.GrabFocus();
        }

        Changed?.Invoke();
    }

    public void ClosePopups()
    {
        int index = _entries.FindIndex(entry => entry.Kind == OverlayKind.Popup);

        if (index >= 0)
        {
            // Closes the lowest popup and every layer opened after it.
            Close(_entries[index].Content);
        }
    }

    /// <summary>
    /// Closes everything that is open, from the bottom layer up.
    /// </summary>
    public void CloseAll()
    {
        if (_entries.Count > 0)
        {
            // Closing the bottom layer takes every layer above it too. Focus goes back to where it
            // stood before the first one opened, and Changed is raised once.
            Close(_entries[0].Content);
        }
    }

    /// <summary>
    /// Dismisses the top layer: a popup is closed, a modal is left to its owner, and
    /// <see cref="Entry.Dismissed"/> runs in both cases. False when nothing is open.
    /// </summary>
    public bool DismissTop()
    {
        if (_entries.Count == 0)
        {
            return false;
        }

        Entry entry = _entries[^1];

        if (entry.Kind == OverlayKind.Popup)
        {
            Close(entry.Content);
        }

        // Runs after the popup has been closed, and for a modal without closing anything.
        entry.Dismissed?.Invoke();

        return true;
    }

    // Escape dismisses the top layer before anything else sees it, unless something is being dragged;
    // every other key press goes through the focus trap of the top layer.
    public override void _Input(InputEvent @event)
    {
        if (_entries.Count == 0 || @event is not InputEventKey { Pressed: true })
        {
            return;
        }

        Viewport viewport = GetViewport();

        // Exact match, so Escape held with modifiers is not taken as a dismiss.
        if (@event.IsAction(UiActions.Cancel, exactMatch: true) && !viewport.GuiIsDragging())
        {
            DismissTop();
            viewport.SetInputAsHandled();
            return;
        }

        TrapFocus(_entries[^1].Content, @event);
    }

    // With a modal open, no key reaches what lies underneath it.
    public override void _UnhandledInput(InputEvent @event)
    {
        // Keys the layers' controls left unhandled stop here, while with only popups open they
        // pass on.
        if (ModalOpen && @event is InputEventKey)
        {
            GetViewport().SetInputAsHandled();
        }
    }

    /// <summary>
    /// What a keyboard focus move may land on, in the order the tree is walked: visible controls that
    /// take the focus from everything, bar disabled buttons.
    /// </summary>
    public static List<Control> Focusable(Node root)
    {
        List<Control> found = [];
        Walk(root, found);

        return found;
    }

    private static void Walk(Node node, List<Control> found)
    {
        if (node is Control control)
        {
            // A hidden control prunes its whole subtree from the walk.
            if (!control.IsVisibleInTree())
            {
                return;
            }

            // Controls with click-only focus are left out.
            if (control.FocusMode == Control.FocusModeEnum.All &&
                !(control is BaseButton { Disabled: true }))
            {
                found.Add(control);
            }
        }

        for (int i = 0, n = node.GetChildCount(); i < n; i++)
        {
            Walk(node.GetChild(i), found);
        }
    }

    /// <summary>
    /// Moves the keyboard focus to the next / previous <see cref="Focusable"/> descendant of
    /// <paramref name="root"/>, wrapping around, and consumes every focus move key it sees.
    /// </summary>
    public static void TrapFocus(Control root, InputEvent @event)
    {
        ArgumentNullException.ThrowIfNull(root);

        if (@event is not InputEventKey { Pressed: true })
        {
            return;
        }

        int step = @event.IsAction(UiActions.FocusNext, exactMatch: true) ? 1 :
            @event.IsAction(UiActions.FocusPrevious, exactMatch: true) ? -1 : 0;

        if (step == 0)
        {
            return;
        }

        Viewport viewport = root.GetViewport();
        // Consumed before the search, so a focus move key never leaks past the layer, even when
        // nothing inside can take the focus.
        viewport.SetInputAsHandled();

        List<Control> reachable = Focusable(root);

        if (reachable.Count == 0)
        {
            return;
        }

        int index = reachable.IndexOf(viewport.GuiGetFocusOwner());
        // Wraps around the list, and a focus that lies outside it starts at the first control
        // going forward or the last going back. With 3 controls, going back from index 0 gives (0
        // - 1 + 3) % 3 = 2.
        int next = index < 0 ? step > 0 ? 0 : reachable.Count - 1 : (index + step + reachable.Count) % reachable.Count;

        reachable[next].GrabFocus();
    }

    private void Outside(Entry entry, InputEvent input)
    {
        if (input is not InputEventMouseButton { Pressed: true })
        {
            return;
        }

        // Any press on the wrapper is used up here, so it never reaches the scene below.
        entry.Layer.AcceptEvent();

        // A modal only swallows a stray click; a popup closes on it and tells its owner.
        if (entry.Kind == OverlayKind.Popup && _entries.Contains(entry))
        {
            Close(entry.Content);

            entry.Dismissed?.Invoke();
        }
    }

    private sealed record Entry(
        Control Layer,
        Control Content,
        OverlayKind Kind,
        Action? Dismissed,
        Control? ReturnFocus);
}
