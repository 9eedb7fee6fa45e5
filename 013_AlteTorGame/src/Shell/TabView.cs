using Godot;
using AlteTor.App.Shell;
using AlteTor.Localization;
using AlteTor.Workspace;

namespace AlteTor.Game.Shell;

/// <summary>
/// One tab: kind icon, a title that is shortened to fit, and a close button beyond the label.
/// The whole tab is the click target; the button inside it takes its own clicks.
/// </summary>
public partial class TabView : Control
{
    public const float TabHeight = 34f;
    public const float MinimumWidth = 108f;
    public const float MaximumWidth = 220f;
    private const float Pad = 10f;
    private const float IconSize = 16f;
    private const float Gap = 6f;
    private const float CloseSize = 24f;

    private readonly TextureRect _icon = new();
    private readonly Label _title = new();
    private readonly Button _close = new();
    private readonly TextureRect _pin = new();
    private readonly TextureRect _unsent = new();
    private ShellContext _shell;
    private bool _hover;
    private Tab _tab;

    /// <summary>The full, untruncated label, kept so a resize can refit it without re-measuring every tab.</summary>
    public string FullTitle { get; private set; } = "";
    /// <summary>What the label wants at its font, clamped between the minimum and maximum tab width.</summary>
    public float NaturalWidth { get; private set; } = MinimumWidth;
    public PanelId PanelId { get; private set; }
    public bool Active { get; private set; }
    public bool GroupFocused { get; private set; }
    public Button CloseButton => _close;
    public bool ShowsUnsent => _unsent.Visible;
    public string Title => _title.Text;

    public void Build(ShellContext shell, PanelId id)
    {
        _shell = shell;
        PanelId = id;
        Name = $"Tab {id}";
        // Children ignore the mouse, so every press lands here. Only the close button keeps its
        // own clicks.
        MouseFilter = MouseFilterEnum.Stop;
        CustomMinimumSize = new Vector2(MinimumWidth, TabHeight);
        ClipContents = true;

        _icon.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
        _icon.StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered;
        _icon.MouseFilter = MouseFilterEnum.Ignore;
        AddChild(_icon);

        _title.ThemeTypeVariation = AlteTor.Game.Theme.Variations.TextLabel;
        _title.AddThemeFontSizeOverride("font_size", shell.TabFontSize);
        // The label must not trim on its own, because FitTitle already ellipsizes to the exact
        // width.
        _title.TextOverrunBehavior = TextServer.OverrunBehavior.NoTrimming;
        _title.ClipText = true;
        _title.VerticalAlignment = VerticalAlignment.Center;
        _title.MouseFilter = MouseFilterEnum.Ignore;
        AddChild(_title);

        _close.ThemeTypeVariation = AlteTor.Game.Theme.Variations.ButtonIcon;
        _close.Icon = AlteTor.Game.Theme.Icons.Get(AlteTor.Game.Theme.Icon.Close, 14);
        _close.ExpandIcon = false;
        _close.IconAlignment = HorizontalAlignment.Center;
        _close.CustomMinimumSize = new Vector2(CloseSize, CloseSize);
        // Clicking close must not pull keyboard focus onto the button.
        _close.FocusMode = FocusModeEnum.None;
        _close.MouseDefaultCursorShape = CursorShape.PointingHand;
        _close.Pressed += () => _shell.CloseTabFromButton(PanelId);
        AddChild(_close);

        _pin.Texture = AlteTor.Game.Theme.Icons.Get(AlteTor.Game.Theme.Icon.Pin, 14);
        _pin.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
        _pin.StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered;
        _pin.MouseFilter = MouseFilterEnum.Ignore;
        _pin.SelfModulate = AlteTor.Game.Theme.GamePalette.TextMuted;
        AddChild(_pin);

        _unsent.Name = "Unsent";
        _unsent.Texture = AlteTor.Game.Theme.Icons.Get(AlteTor.Game.Theme.Icon.Unsent, 14);
        _unsent.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
        _unsent.StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered;
        _unsent.MouseFilter = MouseFilterEnum.Ignore;
        _unsent.SelfModulate = AlteTor.Game.Theme.GamePalette.Accent;
        _unsent.Visible = false;
        AddChild(_unsent);

        // Hover decides whether the shared slot shows the unsent mark or the close button.
        MouseEntered += () => { _hover = true; ShowCloseOrDot(); QueueRedraw(); };
        MouseExited += () => { _hover = false; ShowCloseOrDot(); QueueRedraw(); };
        // A width change must refit the shortened title.
        Resized += Arrange;

        // Shortcuts are appended to tooltips, so a newly bound or unbound chord must refresh them.
        NodeBindings.Bind(this,
            () => { shell.Localizer.LocaleChanged += Refresh; shell.Host.ShortcutsChanged += Refresh; },
            () => { shell.Localizer.LocaleChanged -= Refresh; shell.Host.ShortcutsChanged -= Refresh; });
    }

    /// <summary>
    /// Takes a tab's current presentation: icon, pin, font and colours, then refreshes the label.
    /// </summary>
    public void Sync(Tab tab, bool active, bool groupFocused)
    {
        ArgumentNullException.ThrowIfNull(tab);
        Active = active;
        GroupFocused = groupFocused;

        PanelKind kind = PanelCatalog.KindOf(tab.Address);
        _icon.Texture = AlteTor.Game.Theme.Icons.Get(tab.Preview ? AlteTor.Game.Theme.Icon.Eye : AlteTor.Game.Theme.Icons.For(kind.Icon), 16);
        _pin.Visible = tab.Pinned;
        _title.AddThemeFontOverride("font", tab.Preview ? _shell.ItalicFont : _shell.TabFont);
        _title.AddThemeColorOverride("font_color", active ? AlteTor.Game.Theme.GamePalette.Text : AlteTor.Game.Theme.GamePalette.TextSecondary);
        _icon.SelfModulate = active ? AlteTor.Game.Theme.GamePalette.Accent : AlteTor.Game.Theme.GamePalette.TextSecondary;
        // Must be set before ShowCloseOrDot and Refresh, which do nothing while no tab is held.
        _tab = tab;
        ShowCloseOrDot();
        Refresh();
    }

    /// <summary>
    /// The unsent mark and the close button share one slot: an unsent tab shows its mark until you
    /// hover it, when the mark steps aside for the close button. A pinned tab has no close button.
    /// </summary>
    private void ShowCloseOrDot()
    {
        // Hover can arrive before Sync has supplied a tab.
        if (_tab is null)
        {
            return;
        }

        // A pinned tab never shows the unsent mark even when dirty. Pin and unsent mark therefore
        // never show together, though they sit in the same spot.
        bool marked = _tab.Dirty && !_tab.Pinned;
        _close.Visible = !_tab.Pinned && (!marked || _hover);
        _unsent.Visible = marked && !_hover;
    }

    public override void _GuiInput(InputEvent @event)
    {
        if (@event is InputEventMouseMotion motion)
        {
            // Motion is only consumed while a drag claims it. Otherwise it passes on.
            if (_shell.TabDrags?.Move(this, motion) == true)
            {
                AcceptEvent();
            }
            return;
        }
        if (@event is not InputEventMouseButton mouse)
        {
            return;
        }

        // A left release must reach the drag handler before the generic release filter below, or a
        // drag never ends here.
        if (mouse.ButtonIndex == MouseButton.Left && !mouse.Pressed)
        {
            if (_shell.TabDrags?.Release(this) == true)
            {
                AcceptEvent();
            }
            return;
        }
        if (!mouse.Pressed)
        {
            return;
        }

        // A left or right press brings focus to the group holding this tab.
        if (mouse.ButtonIndex is MouseButton.Left or MouseButton.Right)
        {
            GroupView.Holding(this)?.TakeFocus();
        }

        switch (mouse.ButtonIndex)
        {
            case MouseButton.Left:
                // Returns before Activate and Press, so the second click of a double click never
                // starts a drag.
                if (mouse.DoubleClick)
                {
                    _shell.ToggleMaximizeOf(PanelId);
                    AcceptEvent();
                    return;
                }
                _shell.Layout.Activate(PanelId);
                _shell.TabDrags?.Press(this, mouse.Position);
                AcceptEvent();
                break;
            case MouseButton.Middle:
                _shell.CloseTabFromButton(PanelId);
                AcceptEvent();
                break;
            case MouseButton.Right:
                _shell.Layout.Activate(PanelId);
                // The menu needs screen coordinates, and mouse.Position is local to the tab.
                _shell.ShowTabMenu(PanelId, GetScreenPosition() + mouse.Position);
                AcceptEvent();
                break;
        }
    }

    public override void _Draw()
    {
        Vector2 size = Size;

        // The active tab gets a wash of accent and a top edge; a hovered one a fainter wash.
        // The shape is chamfered on the top left.
        const int corner = 8;
        var top = AlteTor.Game.Theme.Chamfer.Shape(size, AlteTor.Game.Theme.Corners.TopLeft, corner);
        if (Active)
        {
            DrawColoredPolygon(top, AlteTor.Game.Theme.GamePalette.WithAlpha(
                AlteTor.Game.Theme.GamePalette.Accent, GroupFocused ? 0.16f : 0.08f));
            Color edge = GroupFocused ? AlteTor.Game.Theme.GamePalette.Accent : AlteTor.Game.Theme.GamePalette.TextMuted;
            // Starts at the chamfer width so the edge does not cross the cut corner.
            DrawLine(new Vector2(corner, 1), new Vector2(size.X, 1), edge, 2f);
        }
        else if (_hover)
        {
            DrawColoredPolygon(top, AlteTor.Game.Theme.GamePalette.WithAlpha(AlteTor.Game.Theme.GamePalette.Accent, 0.07f));
        }

        // Hairline divider between neighbours, and none on the active tab.
        if (!Active)
        {
            // The half-pixel offset puts the one-pixel line on a pixel centre at the right edge, 9
            // px short of top and bottom.
            DrawLine(new Vector2(size.X - 0.5f, 9f), new Vector2(size.X - 0.5f, size.Y - 9f), AlteTor.Game.Theme.GamePalette.Line);
        }
    }

    private void Refresh()
    {
        // Locale or shortcut changes can fire before Sync.
        if (_tab is null)
        {
            return;
        }

        // The tooltip keeps the full name and address once the label has been shortened.
        string title = _shell.Text(PanelCatalog.Title(_tab.Address));
        FullTitle = title;
        string tip = title + "\n" + _tab.Address;
        if (_tab.Preview)
        {
            tip += "\n\n" + _shell.Text(L.Tab.PreviewHint);
        }
        if (_tab.Dirty)
        {
            tip += "\n\n" + _shell.Text(L.Tab.UnsentHint);
        }
        TooltipText = tip;
        _close.TooltipText = _shell.WithKeys(_shell.Text(L.Tab.Close), ShellAction.CloseTab);

        Font font = _tab.Preview ? _shell.ItalicFont : _shell.TabFont;
        float textWidth = font.GetStringSize(title, HorizontalAlignment.Left, -1f, _shell.TabFontSize).X;
        // Fixed parts sum to 67 (10 + 16 + 6 + 1 + 6 + 24 + 4), so a 80.3 px title gives 67 + 81 =
        // 148. Titles under 41 px clamp to 108, and those over 153 px clamp to 220.
        NaturalWidth = Math.Clamp(Pad + IconSize + Gap + MathF.Ceiling(textWidth) + 1f + Gap + CloseSize + 4f,
            MinimumWidth, MaximumWidth);

        // Refits the label to the current width. A changed NaturalWidth takes effect only once the
        // owner resizes the tab.
        Arrange();
        QueueRedraw();
    }

    /// <summary>Lays out against the tab's current width.</summary>
    private void Arrange()
    {
        Vector2 size = Size;
        float center = size.Y / 2f;
        _icon.Position = new Vector2(Pad, center - IconSize / 2f);
        _icon.Size = new Vector2(IconSize, IconSize);

        float right = size.X - 4f;
        // The mark and the button share one slot, so neither can crowd the title early.
        _close.Position = new Vector2(right - CloseSize, center - CloseSize / 2f);
        _close.Size = new Vector2(CloseSize, CloseSize);
        // Centres the 14 px icon in the 24 px close slot: 5 px inset on each side.
        _pin.Position = new Vector2(right - CloseSize + (CloseSize - 14f) / 2f, center - 7f);
        _pin.Size = new Vector2(14f, 14f);
        _unsent.Position = _pin.Position;
        _unsent.Size = _pin.Size;

        float textLeft = Pad + IconSize + Gap;
        _title.Position = new Vector2(textLeft, 0);
        // The title gets width − 66, one pixel more than ceil(textWidth), so at natural width the
        // text fits unshortened. At 108 it gets 42 px. Max keeps a very narrow tab from giving a
        // negative size.
        _title.Size = new Vector2(Math.Max(0f, right - CloseSize - Gap - textLeft), size.Y);
        FitTitle();
    }

    /// <summary>
    /// Truncates the label with an ellipsis to the width it has been given.
    /// </summary>
    private void FitTitle()
    {
        // Resized can fire before Sync.
        if (_tab is null)
        {
            return;
        }

        // Must match the font chosen in Sync and Refresh, or the measured width and the drawn text
        // disagree.
        Font font = _tab.Preview ? _shell.ItalicFont : _shell.TabFont;
        int fontSize = _shell.TabFontSize;
        _title.Text = TextFit.Ellipsize(FullTitle, _title.Size.X,
            text => font.GetStringSize(text, HorizontalAlignment.Left, -1f, fontSize).X);
    }
}
