using System;
using System.Collections.Generic;
using AlteTor.App.Shell;
using AlteTor.App.Theming;
using AlteTor.Game.Shell.Panels;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using AlteTor.Workspace;
using Godot;

namespace AlteTor.Game.Shell; // GroupView = el contenedor del grupo de pestañas: su franja, el botón fijar/mover y sus paneles.

public partial class GroupView : Control
{
    /// <summary>
    /// This height is used both for the header hit test on press and for the content offset.
    /// </summary>
    public const float HeaderHeight = 40f;

    private ShellContext _shell;
    private Button _maximize, _collapse, _float, _more;
    private GroupPlacement _placement;
    private ZoneSide? _side;
    private PressDrag _header;
    private LogicalRect _startBounds;

    public GroupId GroupId { get; private set; }
    public Control ActivePanel { get; private set; }
    public TabStrip Strip { get; } = new();

    // La superficie de vidrio que pinta el grupo, el contenido y la fila de botones de la cabecera.
    private readonly GlassSurface _surface = new();
    private readonly Control _content = new();
    private readonly HBoxContainer _buttons = new();
    private readonly Dictionary<PanelId, Control> _panels = new();
    private readonly FrameGrips _frame = new();

    // Los botones de la cabecera, expuestos para pulsarlos igual que lo haría el usuario, y la capa de agarres del marco.
    public Button MaximizeButton => _maximize;
    public Button CollapseButton => _collapse;
    public Button DockButton => _float;
    public FrameGrips Frame => _frame;

    public void Build(ShellContext shell, GroupId id)
    {
        _shell = shell;
        // Build must run before Sync or any input, since the handlers use _shell and _header.
        _header = new PressDrag(shell.Drags, this);
        GroupId = id;
        Name = $"Group {id}";
        MouseFilter = MouseFilterEnum.Stop;
        FocusMode = FocusModeEnum.Click;

        _surface.Name = "Surface";
        _surface.SetAnchorsPreset(LayoutPreset.FullRect);
        _surface.Border = GamePalette.LineStrong;
        AddChild(_surface);

        // Children are added back to front. Later ones draw on top and get input first, so the
        // frame grips are added last.
        Strip.Build(shell, id);
        AddChild(Strip);

        _buttons.Name = "Buttons";
        _buttons.MouseFilter = MouseFilterEnum.Pass;
        _buttons.AddThemeConstantOverride("separation", 0);
        AddChild(_buttons);

        // Call order sets the left-to-right order in the button row.
        _float = HeaderButton(Icon.Float, OnFloatOrDock);                  // < float / < dock
        _maximize = HeaderButton(Icon.Maximize, () => _shell.Layout.ToggleMaximize(GroupId));
        _collapse = HeaderButton(Icon.ChevronRight, OnCollapse);
        _more = HeaderButton(Icon.More, OnMore);

        _content.Name = "Content";
        _content.MouseFilter = MouseFilterEnum.Pass;
        _content.ClipContents = true;
        AddChild(_content);

        _frame.Build(shell, id);
        AddChild(_frame);

        Resized += Arrange;
        // Each subscription is paired with its removal and tied to this node.
        NodeBindings.Bind(this,
            () => shell.Localizer.LocaleChanged += Translate,
            () => shell.Localizer.LocaleChanged -= Translate);
        NodeBindings.Bind(this,
            () => shell.Host.ShortcutsChanged += Translate,
            () => shell.Host.ShortcutsChanged -= Translate);
        NodeBindings.Bind(this,
            () => GetViewport().GuiFocusChanged += OnFocusChanged,
            () => GetViewport().GuiFocusChanged -= OnFocusChanged);
    }

    // El estilo del grupo se expresa en la superficie de vidrio: el flotante pasa a SurfaceLayer.Overlay
    // con su esquina recortada y el borde de acento.
    public void Sync(TabGroup group, GroupPlacement placement, ZoneSide? side, bool focused)
    {
        ArgumentNullException.ThrowIfNull(group);
        _placement = placement;
        _side = side;
        Strip.Sync(group, focused);
        SyncPanels(group);

        bool floating = placement == GroupPlacement.Floating;
        _surface.Layer = floating ? SurfaceLayer.FloatingGroup : SurfaceLayer.DockZone;
        _surface.Cut = floating ? Corners.TopRight : Corners.None;
        _surface.CutSize = 14f;                                                                  // el recorte del flotante
        _surface.Border = floating ? GamePalette.WithAlpha(GamePalette.Accent, 0.5f) : GamePalette.LineStrong;
        _surface.TopAccent = GamePalette.Transparent;
        _frame.Active = floating;                                                                // sólo el flotante tiene agarres de marco

        // El botón fijar/mover sólo existe en el flotante, a la izquierda de los demás.
        _float.Visible = floating;
        _float.Icon = Icons.Get(floating ? Icon.Float : Icon.Dock, 16);
        // Maximize is hidden for Floating, Sticky and Peek.
        _maximize.Visible = placement is GroupPlacement.Docked or GroupPlacement.Maximized;
        _maximize.Icon = Icons.Get(placement == GroupPlacement.Maximized ? Icon.Restore : Icon.Maximize, 16);
        _collapse.Visible = placement != GroupPlacement.Maximized;                                    // el maximizado no se colapsa
        _collapse.Icon = Icons.Get(CollapseIcon(), 16);

        Translate();
        Arrange();
    }

    /// <summary>
    /// Returns null for an id this group holds no panel for.
    /// </summary>
    public Control PanelOf(PanelId id) => _panels.GetValueOrDefault(id);

    // GroupView.Holding(node): sube por los padres hasta el grupo que contiene el nodo.
    public static GroupView Holding(Node node)
    {
        // The node itself is checked first. Null is returned when no ancestor is a GroupView.
        while (node is not null)
        {
            if (node is GroupView group) return group;
            node = node.GetParent();
        }
        return null;
    }

    // El grupo se lleva el foco del teclado: lo coge él, o lo tenía dentro su panel y basta con decírselo al
    // estado.
    public void TakeFocus()
    {
        var owner = GetViewport().GuiGetFocusOwner();
        // Focus is only grabbed when neither the group nor anything inside it holds it, so a
        // focused child keeps its caret.
        if (owner != this && (owner is null || !IsAncestorOf(owner))) GrabFocus();
        _shell.Layout.FocusGroup(GroupId);
    }

    // Pulsar en cualquier zona del grupo da el foco del teclado al grupo.
    public override void _GuiInput(InputEvent @event)
    {
        switch (@event)
        {
        case InputEventMouseButton { ButtonIndex: MouseButton.Left } press:
            if (press.Pressed)
            {
                TakeFocus();
                // In a floating group a header press starts a drag, so double-click maximize only
                // applies to other placements.
                if (_placement == GroupPlacement.Floating && press.Position.Y <= HeaderHeight)
                {
                    _header.Press(press.GlobalPosition);
                    // These bounds are taken at press time. Each motion adds the whole offset to
                    // them, so moves don't accumulate. Without a floating entry the base is the
                    // zero rect.
                    _startBounds = _shell.Layout.FloatingOf(GroupId)?.Bounds ?? default;
                }
                else if (press.DoubleClick && press.Position.Y <= HeaderHeight)
                    _shell.Layout.ToggleMaximize(GroupId);
            }
            else
                _header.Release();
            // Every left-button event is consumed, including releases, so it never reaches
            // controls behind the group.
            AcceptEvent();
            break;

        case InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Right or MouseButton.Middle }:
            TakeFocus();
            AcceptEvent();
            break;

        // Remaining button events, wheel included, are consumed as well.
        case InputEventMouseButton:
            AcceptEvent();
            break;

        case InputEventMouseMotion drag when _header.Pressed:
            if (_header.Moved(drag, PutBack) is { } offset)
                _shell.Layout.MoveFloating(GroupId, new LogicalPoint(_startBounds.X + offset.X,
                    _startBounds.Y + offset.Y));
            AcceptEvent();
            break;
        }
    }

    // Devuelve el grupo a donde estaba al empezar el arrastre.
    private System.Action PutBack()
    {
        // The start is copied now because the next press overwrites _startBounds.
        var start = _startBounds.Position;
        return () => _shell.Layout.MoveFloating(GroupId, start);
    }

    private Button HeaderButton(Icon icon, System.Action pressed)
    {
        var button = new Button
        {
            ThemeTypeVariation = Variations.ButtonIcon,
            Icon = Icons.Get(icon, 16),
            IconAlignment = HorizontalAlignment.Center,
            CustomMinimumSize = new Vector2(28f, 28f),
            FocusMode = FocusModeEnum.None,
            MouseDefaultCursorShape = CursorShape.PointingHand,
        };
        button.Pressed += pressed;
        _buttons.AddChild(button);
        return button;
    }

    // El chevrón mira hacia donde se pliega la zona y el tooltip cambia con él. En el flotante es el
    // minimizar, en el pegado la X de alejar y en el asomado la chincheta.
    private Icon CollapseIcon() => _placement switch
    {
        GroupPlacement.Floating => Icon.Minimize,
        GroupPlacement.Sticky => Icon.Close,
        GroupPlacement.Peek => Icon.Pin,
        _ => _side switch
        {
            ZoneSide.Left => Icon.ChevronLeft, ZoneSide.Bottom => Icon.ChevronUp,
            ZoneSide.Right => Icon.ChevronDown, _ => Icon.ChevronRight,
        },
    };

    private void Translate()
    {
        _maximize.TooltipText = _shell.WithKeys(_shell.Text(_placement == GroupPlacement.Maximized
            ? L.Tab.Restore : L.Tab.Maximize), ShellAction.ToggleMaximize);
        _collapse.TooltipText = _shell.Text(_placement switch
        {
            GroupPlacement.Floating => L.Floating.Minimize, GroupPlacement.Sticky => L.Common.Close,
            GroupPlacement.Peek => L.Zone.KeepOpen, _ => L.Zone.Collapse,
        });
        _float.TooltipText = _shell.Text(_placement == GroupPlacement.Floating ? L.Floating.Dock : L.Tab.Float);
        _more.TooltipText = _shell.WithKeys(_shell.Text(L.Tab.More), ShellAction.TabMenu);
        _frame.Translate();
    }

    // El flotante se minimiza, el pegado se aleja, el asomado se queda abierto y en una zona se pliega la zona.
    private void OnCollapse()
    {
        switch (_placement)
        {
        case GroupPlacement.Floating:
            _shell.Layout.SetFloatingCollapsed(GroupId, true);
            break;
        case GroupPlacement.Sticky:
            _shell.Layout.DismissSticky();                                        // alejar el pegado
            break;
        // A Peek group without a side falls to default, where the side is also null, so nothing
        // happens.
        case GroupPlacement.Peek when _side is { } sticky:
            _shell.Layout.SetZoneCollapsed(sticky, false);                        // quedarse abierto, con el botón-chincheta
            break;
        default:
            if (_side is { } side) _shell.Layout.SetZoneCollapsed(side, true);    // plegar la zona de este grupo
            break;
        }
    }

    private void OnFloatOrDock()
    {
        if (_placement == GroupPlacement.Floating) { _shell.Layout.DockBack(GroupId); return; }
        // Al flotar queda a la izquierda de donde estaba el grupo.
        if (_shell.Layout.Group(GroupId)?.ActiveId is { } id)
        {
            var rect = GetGlobalRect();
            // The floating group is placed 380 left of this group, at y 72, with size 360×420. At
            // x 500 it lands at 120. At x 200 it would be -180, so it is clamped to 24.
            _shell.Layout.Float(id, new LogicalRect(Math.Max(24f, rect.Position.X - 380f), 72f, 360f, 420f));
        }
    }

    private void OnMore()
    {
        if (_shell.Layout.Group(GroupId)?.ActiveId is { } id)
            _shell.ShowTabMenu(id, _more.GetScreenPosition() + new Vector2(0f, _more.Size.Y));
    }

    private void OnFocusChanged(Control control)
    {
        // This only reports focus on descendants. The group itself taking focus is reported by
        // TakeFocus.
        if (control is not null && IsAncestorOf(control)) _shell.Layout.FocusGroup(GroupId);
    }

    // Recicla los paneles y los crea con la fábrica.
    private void SyncPanels(TabGroup group)
    {
        var wanted = new HashSet<PanelId>();
        // This is reset first, so if ActiveId matches no tab the property stays null.
        ActivePanel = null;
        foreach (var tab in group.Tabs)
        {
            wanted.Add(tab.Id);
            // && binds tighter than ||: the panel is rebuilt when there is none, or when it
            // neither already shows the tab's address nor accepts a retarget to it. Retarget is
            // only tried after Shows fails.
            if (!_panels.TryGetValue(tab.Id, out var panel) || !PanelFactory.Shows(panel, tab.Address) && !PanelFactory.Retarget(panel, tab.Address))
            {
                panel?.QueueFree();
                panel = PanelFactory.Create(_shell, tab);
                // Un panel fallido vuelve a crearse para su pestaña cuando pide recargar.
                if (panel is FailedPanel failed) { var id = tab.Id; failed.ReloadRequested += () => Reload(id); }

                panel.SetAnchorsPreset(LayoutPreset.FullRect);
                _content.AddChild(panel);
                _panels[tab.Id] = panel;
            }

            bool active = tab.Id == group.ActiveId;
            panel.Visible = active;
            if (active) ActivePanel = panel;
        }

        // This loops over a copy because entries are removed from _panels inside the loop.
        foreach (var (id, panel) in new List<KeyValuePair<PanelId, Control>>(_panels))
        {
            if (wanted.Contains(id)) continue;
            _panels.Remove(id);
            panel.QueueFree();
        }
    }

    private void Reload(PanelId id)
    {
        // The panel is dropped from the map before the sync, so SyncPanels cannot reuse it and
        // builds a fresh one.
        if (_panels.Remove(id, out var panel)) panel.QueueFree();
        if (_shell.Layout.Group(GroupId) is { } group) SyncPanels(group);
    }

    private void Arrange()
    {
        var size = Size;
        // The row is reset so it shrinks when buttons are hidden. Hidden buttons don't count
        // toward its minimum width.
        _buttons.ResetSize();
        float width = _buttons.GetCombinedMinimumSize().X;
        // Example: with three visible 28-wide buttons the width is 84. At a size of 600 the row
        // sits at x 510 and the strip is 504 wide.
        _buttons.Position = new Vector2(size.X - width - 6f, 8f);
        Strip.Position = Vector2.Zero;
        Strip.Size = new Vector2(Math.Max(0f, size.X - width - 12f), HeaderHeight);

        _content.Position = new Vector2(0f, HeaderHeight);
        // Content height is clamped at zero when the group is shorter than the header.
        _content.Size = new Vector2(size.X, Math.Max(0f, size.Y - HeaderHeight));
    }
}
