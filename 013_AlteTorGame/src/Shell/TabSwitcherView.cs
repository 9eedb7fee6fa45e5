/*
 * Shows a floating card listing the switcher model's recent tabs and drives that model from
 * keyboard, mouse and window-focus events. Build must run once before the other methods, since
 * they all read the shell context it stores. Step opens the card on the first step that leaves the
 * model open, filling one toggle button per item; after that it only moves the highlight. Commit
 * and Cancel both hide the card, and Commit also activates the chosen panel and focuses its group.
 * The button list mirrors the model's item order, so a row index is also the model's selection
 * index.
 */
using System.Collections.Generic;
using AlteTor.App.Shell;
using AlteTor.App.Theming;
using AlteTor.Game.Theme;
using AlteTor.Workspace;
using Godot;

namespace AlteTor.Game.Shell;

/// <summary>
/// Card of recently used tabs. Releasing Ctrl commits; Esc cancels.
/// </summary>
public partial class TabSwitcherView : Control
{
    const float CardWidth = 380;
    const float RowHeight = 32;
    /// <summary>
    /// Caps the scroll area's height; rows beyond twelve are reached by scrolling.
    /// </summary>
    const int VisibleRows = 12;

    /// <summary>
    /// Added as the first child so it fills the card and draws behind the column.
    /// </summary>
    readonly GlassSurface _surface = new();
    readonly VBoxContainer _column = new();
    readonly ScrollContainer _scroll = new();
    readonly VBoxContainer _rows = new();
    readonly List<Button> _buttons = new();

    /// <summary>
    /// Stays null until Build runs, which is why _Notification reads it with a null-conditional.
    /// </summary>
    ShellContext _shell;
    Label _title;

    /// <summary>Item buttons in MRU order.</summary>
    public IReadOnlyList<Button> Rows => _buttons;

    public TabSwitcher Model => _shell.Switcher;

    public void Build(ShellContext shell)
    {
        _shell = shell;
        Name = "TabSwitcher";
        MouseFilter = MouseFilterEnum.Stop;
        Visible = false;

        var spec = shell.Spec;
        // The same Space(12) is used again in Fill as padding on every side when sizing the card.
        var inset = spec.Space(12);

        _surface.SetAnchorsPreset(LayoutPreset.FullRect);
        _surface.Layer = SurfaceLayer.FloatingGroup;
        _surface.Cut = Corners.TopLeft | Corners.BottomRight;
        _surface.CutSize = 14f;
        _surface.Border = GamePalette.WithAlpha(GamePalette.Accent, 0.5f);
        AddChild(_surface);

        _column.Position = new Vector2(inset, inset);
        _column.AddThemeConstantOverride("separation", spec.Space(8));
        _column.MouseFilter = MouseFilterEnum.Pass;
        AddChild(_column);

        _title = new Label { ThemeTypeVariation = Variations.TextCaption, Uppercase = true };
        _title.AddThemeColorOverride("font_color", GamePalette.Accent);
        NodeBindings.BindText(_title, shell.Localizer, () => Localization.L.Tab.Recent);
        _column.AddChild(_title);

        _scroll.HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled;
        _scroll.MouseFilter = MouseFilterEnum.Pass;
        _column.AddChild(_scroll);

        _rows.AddThemeConstantOverride("separation", 0);
        _rows.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _rows.MouseFilter = MouseFilterEnum.Pass;
        _scroll.AddChild(_rows);
    }

    /// <summary>Opens on first call, steps otherwise.</summary>
    public void Step(bool back)
    {
        var switcher = _shell.Switcher;
        // Captured before stepping so the code can tell opening apart from moving within an
        // already open card.
        var wasOpen = switcher.Open;
        switcher.Step(_shell.Layout.RecentTabs, back);
        // If the model is still closed after the step, the card stays hidden and nothing is
        // filled.
        if (!switcher.Open)
            return;
        if (!wasOpen)
        {
            Fill();
            Visible = true;
        }

        Highlight();
    }

    /// <summary>Ctrl released: focus the chosen group and close.</summary>
    public void Commit()
    {
        var id = _shell.Switcher.Commit();
        Visible = false;
        // The card hides even when the model returns no panel.
        if (id is not { } panel)
            return;
        var group = _shell.Layout.GroupOf(panel);
        // A panel that belongs to no group is not activated or focused.
        if (group is null)
            return;
        _shell.Layout.Activate(panel);
        _shell.Layout.FocusGroup(group.Id);
        _shell.Regions?.Focus(FocusRegion.OfGroup(group.Id));
    }

    public void Cancel()
    {
        _shell.Switcher.Cancel();
        Visible = false;
    }

    public override void _Input(InputEvent @event)
    {
        // Only key events arriving while the switcher is open are handled; everything else passes
        // through untouched.
        if (!_shell.Switcher.Open || @event is not InputEventKey key)
            return;

        if (!key.Pressed)
        {
            // A key release once neither Ctrl nor Meta is held commits.
            if (!key.CtrlPressed && !key.MetaPressed)
            {
                Commit();
                GetViewport().SetInputAsHandled();
            }

            return;
        }

        // Keys not listed here are neither consumed nor acted on.
        switch (key.Keycode)
        {
            case Key.Escape:
                Cancel();
                GetViewport().SetInputAsHandled();
                break;
            case Key.Down:
                Step(false);
                GetViewport().SetInputAsHandled();
                break;
            case Key.Up:
                Step(true);
                GetViewport().SetInputAsHandled();
                break;
            case Key.Enter:
            case Key.KpEnter:
                Commit();
                GetViewport().SetInputAsHandled();
                break;
        }
    }

    public override void _Notification(int what)
    {
        // Cancel when the window loses focus.
        if (what == NotificationWMWindowFocusOut && _shell?.Switcher.Open == true)
            Cancel();
    }

    void Fill()
    {
        // QueueFree removes the old buttons at the end of the frame, while the list is emptied at
        // once so the indices restart from zero.
        foreach (var old in _buttons)
            old.QueueFree();
        _buttons.Clear();

        var ids = _shell.Switcher.Items;
        for (var index = 0; index < ids.Count; index++)
        {
            var tab = _shell.Layout.Tab(ids[index]);
            // A per-iteration copy, so each handler captures its own row rather than the shared
            // loop variable.
            var row = index;

            // A tab that no longer resolves still gets a hidden button, which keeps button indices
            // aligned with the model's items.
            var b = new Button
            {
                ThemeTypeVariation = Variations.MenuItem,
                Visible = tab is not null,
                Text = tab is null ? "" : _shell.Text(PanelCatalog.Title(tab.Address)),
                Icon = tab is null ? null : Icons.Get(Icons.For(PanelCatalog.KindOf(tab.Address).Icon), 16),
                Alignment = HorizontalAlignment.Left,
                TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
                ToggleMode = true,
                FocusMode = FocusModeEnum.None,
                CustomMinimumSize = new Vector2(0, RowHeight),
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                MouseDefaultCursorShape = CursorShape.PointingHand
            };
            b.MouseEntered += () =>
            {
                _shell.Switcher.Select(row);
                Highlight();
            };
            b.Pressed += () =>
            {
                _shell.Switcher.Select(row);
                Commit();
            };
            _rows.AddChild(b);
            _buttons.Add(b);
        }

        var pad = _shell.Spec.Space(12);
        // For example, 20 items give 12 visible rows and a 384-pixel scroll height, while 3 items
        // give 96.
        var visible = Mathf.Min(_buttons.Count, VisibleRows);
        _scroll.CustomMinimumSize = new Vector2(CardWidth - pad * 2, visible * RowHeight);
        _column.ResetSize();
        // The column's minimum height covers the title, the separation and the scroll height; the
        // two pads add the top and bottom inset.
        var height = _column.GetCombinedMinimumSize().Y + pad * 2;

        Size = new Vector2(CardWidth, height);
        var window = _shell.Layout.WindowSize;
        // Centers the card horizontally and on the top third of the window vertically, never
        // closer than 24 to the top. With a window height of 900, a 200-high card lands at 200,
        // but a 600-high card is clamped to 24.
        Position = new Vector2((float)(window.Width / 2.0) - CardWidth / 2, Mathf.Max(24f, (float)(window.Height / 3.0) - height / 2));
    }

    void Highlight()
    {
        var selected = _shell.Switcher.Selected;
        for (var index = 0; index < _buttons.Count; index++)
            _buttons[index].SetPressedNoSignal(index == selected);

        // A selection outside the list, such as -1, leaves every row unpressed and does not
        // scroll.
        if (selected >= 0 && selected < _buttons.Count)
            _scroll.EnsureControlVisible(_buttons[selected]);
    }
}
