/*
 * Lays out and runs one focusable row of a stage list: an icon, a code label and a right-aligned
 * kind label. Build must run once before use, because it wires the shell context, the shared
 * RowSelection and every event handler. Left clicks, Enter and Space go to the RowSelection, while
 * shortcuts and the popup menu call ShellContext actions on the row's Entity. Children are placed
 * by hand in Arrange on each resize, and _Draw paints the selected, hover and focus states.
 */
using System.Collections.Generic;
using Godot;
using AlteTor.App.Shell;
using AlteTor.Domain;
using AlteTor.Game.Input;
using AlteTor.Game.Stage;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using AlteTor.Stage.Placeholder;

namespace AlteTor.Game.Shell.Panels;

/// <summary>One row of the stage list. A click picks it and shares the identity;
/// right click, Shift+F10 or the menu key opens the object command menu for the
/// row's identity.</summary>
public partial class StageListRow : Control
{
    private const float RowHeight = 34;
    private const int InspectId = 1, NewTabId = 2, NewWindowId = 3, ShowOnStageId = 4;

    /// <summary>
    /// These ids are passed to AddItem in FillMenu and come back through IdPressed into Run.
    /// </summary>
    public static class Items
    {
        public const int Inspect = 1, NewTab = 2, NewWindow = 3, ShowOnStage = 4;
    }

    private readonly Label _code = new(), _kind = new();
    private readonly TextureRect _icon = new();
    private readonly PopupMenu _menu = new();
    private ShellContext _shell = null!;
    private RowSelection _list = null!;
    private bool _hover, _selected;
    private int _indent;

    public StageObject Target { get; private set; }
    public EntityRef Entity { get; private set; }

    /// <summary>
    /// The setter recolours the code label and queues a redraw, so _Draw's highlight and the text
    /// colour change together.
    /// </summary>
    public bool Selected
    {
        get => _selected;
        set
        {
            _selected = value;
            _code.AddThemeColorOverride("font_color", value ? GamePalette.Text : GamePalette.TextSecondary);
            QueueRedraw();
        }
    }

    public void Build(ShellContext shell, RowSelection list, StageObject target, int indent)
    {
        _shell = shell;
        _list = list;
        Target = target;
        // The entity is resolved once here, and every later menu or shortcut action uses this
        // stored value.
        Entity = shell.Stage.EntityOf(target);
        _indent = indent;
        Name = $"Row {target.Index}";
        CustomMinimumSize = new Vector2(0, RowHeight);
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        MouseFilter = MouseFilterEnum.Stop;
        MouseDefaultCursorShape = CursorShape.PointingHand;
        FocusMode = FocusModeEnum.All;

        PlaceholderSystem system = shell.Stage.StarSystem;
        _icon.Texture = Icons.Get(target.IsBody ? Icon.Planet : Icon.Star, 16);
        _icon.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
        _icon.StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered;
        _icon.SelfModulate = target.IsBody ? GamePalette.Info : GamePalette.Warning;
        _icon.MouseFilter = MouseFilterEnum.Ignore;
        AddChild(_icon);

        _code.ThemeTypeVariation = Variations.TextMono;
        _code.Text = shell.Stage.CodeOf(target);
        _code.VerticalAlignment = VerticalAlignment.Center;
        _code.MouseFilter = MouseFilterEnum.Ignore;
        AddChild(_code);

        _kind.ThemeTypeVariation = Variations.TextLabel;
        _kind.HorizontalAlignment = HorizontalAlignment.Right;
        _kind.VerticalAlignment = VerticalAlignment.Center;
        _kind.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        _kind.ClipText = true;
        _kind.MouseFilter = MouseFilterEnum.Ignore;
        // The text is given as a delegate rather than set once. Bodies take their kind from
        // system.Bodies at the target's index, and the star uses the fixed star text.
        NodeBindings.BindText(_kind, shell.Localizer, () => target.IsBody
            ? StageText.KindOf(system.Bodies[target.Index]) : L.Stage.Kind.Star);
        AddChild(_kind);

        // Applies the secondary text colour at start, so an unselected row never shows the default
        // label colour.
        Selected = false;

        _menu.Name = "RowMenu";
        AddChild(_menu);
        // IdPressed delivers a long, which is cast for Run. Run ignores any id it does not know.
        _menu.IdPressed += id => Run((int)id);

        MouseEntered += () => { _hover = true; QueueRedraw(); };
        MouseExited += () => { _hover = false; QueueRedraw(); };
        FocusEntered += QueueRedraw;
        FocusExited += QueueRedraw;
        // Children are positioned only here, so the row lays out again only when its size changes.
        Resized += Arrange;
    }

    public override void _GuiInput(InputEvent @event)
    {
        switch (@event)
        {
            // Focus is taken first so the focus ring draws. The command modifier, Shift and
            // double-click flags are all forwarded to the list.
            case InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left } click:
                GrabFocus();
                _list.Click(this, ShellInput.Command(click), click.ShiftPressed, click.DoubleClick);
                AcceptEvent();
                break;
            // A right press only takes focus and consumes the event; the menu opens on release
            // below.
            case InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Right } click:
                GrabFocus();
                AcceptEvent();
                break;
            case InputEventMouseButton { Pressed: false, ButtonIndex: MouseButton.Right } click:
            {
                Vector2 window = click.Position;
                // click.Position is local to the row. It is scaled by ContentScaleFactor and
                // offset by the screen position; with a factor of 2, a click at (10, 5) lands 20,
                // 10 from the row's screen corner.
                OpenMenu(GetScreenPosition() + window * GetWindow().ContentScaleFactor);
                AcceptEvent();
                break;
            }
            case InputEventKey { Pressed: true } key:
                // The key is consumed only when OnKey handles it, so other keys keep propagating.
                if (OnKey(key)) AcceptEvent();
                break;
        }
    }

    private bool OnKey(InputEventKey key)
    {
        // Bound Stage-scope shortcuts are checked before the plain keys, so a matched chord wins
        // over them.
        switch (_shell.Shortcuts.Match(ShortcutScope.Stage, ShellInput.ChordOf(key)))
        {
            case ShellAction.OpenInNewTab:
                _shell.OpenInNewTab(Entity);
                return true;
            case ShellAction.OpenInNewWindow:
                _shell.OpenInNewWindow(Entity);
                return true;
        }
        bool command = ShellInput.Command(key);
        switch (key.Keycode)
        {
            // Enter acts as an unmodified double click. Space acts as a single click that honours
            // the command modifier.
            case Key.Enter or Key.KpEnter:
                _list.Click(this, false, false, true);
                return true;
            case Key.Space:
                _list.Click(this, command, false, false);
                return true;
            // Shift+F10 falls through to the menu-key case. Both open the menu at the row's
            // bottom-left corner.
            case Key.F10 when key.ShiftPressed:
            case Key.Menu:
                OpenMenu(GetScreenPosition() + new Vector2(0, Size.Y * GetWindow().ContentScaleFactor));
                return true;
        }
        return false;
    }

    /// <summary>
    /// The menu is rebuilt on every open, so labels and accelerators reflect the current text and
    /// bindings. The separator counts as an item: MenuTexts returns five entries, with an empty
    /// string at index 3.
    /// </summary>
    public void FillMenu()
    {
        _menu.Clear();
        _menu.AddItem(_shell.Text(L.Object.Inspect), Items.Inspect);
        _menu.AddItem(_shell.Text(L.Object.OpenNewTab), Items.NewTab, StageMenu.Accelerator(_shell, ShellAction.OpenInNewTab));
        _menu.AddItem(_shell.Text(L.Object.OpenNewWindow), Items.NewWindow, StageMenu.Accelerator(_shell, ShellAction.OpenInNewWindow));
        _menu.AddSeparator(string.Empty, -1);
        _menu.AddItem(_shell.Text(L.Object.ShowOnStage), Items.ShowOnStage);
    }

    public IReadOnlyList<string> MenuTexts()
    {
        List<string> texts = new();
        for (int item = 0; item < _menu.ItemCount; item++) texts.Add(_menu.GetItemText(item));
        return texts;
    }

    public void Run(int id)
    {
        switch (id)
        {
            // Inspect is a plain single click on this row.
            case Items.Inspect: _list.Click(this, false, false, false); break;
            case Items.NewTab: _shell.OpenInNewTab(Entity); break;
            case Items.NewWindow: _shell.OpenInNewWindow(Entity); break;
            case Items.ShowOnStage: _shell.ShowOnStage(Entity); break;
        }
    }

    private void OpenMenu(Vector2 screenPosition)
    {
        FillMenu();
        // A zero-size rect anchors the popup at the point and lets it size to its content.
        _menu.Popup(new Rect2I((Vector2I)screenPosition, Vector2I.Zero));
    }

    public override void _Draw()
    {
        // A chamfered outline with the top-left corner cut by 8 is shared by the fill and the
        // focus ring.
        Vector2[] outline = Chamfer.Shape(Size, Corners.TopLeft, 8);
        if (_selected)
        {
            // Selected rows get an 18% accent fill and a 2-pixel accent bar on the left edge,
            // inset 6 from the top and bottom. Hover shows a lighter fill only when the row is not
            // selected.
            DrawColoredPolygon(outline, GamePalette.WithAlpha(GamePalette.Accent, 0.18f));
            DrawLine(new Vector2(0, 6), new Vector2(0, Size.Y - 6), GamePalette.Accent, 2);
        }
        else if (_hover)
            DrawColoredPolygon(outline, GamePalette.WithAlpha(GamePalette.Accent, 0.08f));
        if (HasFocus())
        {
            // The first point is repeated so the polyline closes the outline.
            Vector2[] ring = new Vector2[outline.Length + 1];
            outline.CopyTo(ring, 0);
            ring[^1] = outline[0];
            DrawPolyline(ring, GamePalette.Accent, 2, true);
        }
    }

    private void Arrange()
    {
        // With indent 1, depth is 28. On a 34-high row the icon sits at (28, 9), the code label
        // starts at 54 and the kind label starts 12 past the code's width. The kind label's width
        // reaches to 10 short of the right edge, clamped at 0.
        int depth = 10 + _indent * 18;
        _icon.Position = new Vector2(depth, (Size.Y - 16) / 2);
        _icon.Size = new Vector2(16, 16);
        int codeX = depth + 26;
        float code = _code.GetMinimumSize().X;
        _code.Position = new Vector2(codeX, 0);
        _code.Size = new Vector2(code, Size.Y);
        float kindX = codeX + code + 12;
        _kind.Position = new Vector2(kindX, 0);
        _kind.Size = new Vector2(Mathf.Max(0, Size.X - kindX - 10), Size.Y);
    }
}
