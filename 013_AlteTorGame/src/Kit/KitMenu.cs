using System.Collections.Generic;
using AlteTor.App.Kit;
using AlteTor.Game.Input;
using AlteTor.Game.Shell;
using AlteTor.Game.Theme;
using AlteTor.Workspace;
using Godot;

namespace AlteTor.Game.Kit;

/// <summary>
/// A context menu (KIT_04): a floating panel of actions, opened at a point or
/// below an anchor, placed and sized by <see cref="PopupPlacement"/>.
///
/// It occupies the popup floor and dismisses through its overlay's arbiter.
/// Separators are not focus stops; a disabled entry stays focusable so a reader
/// can reach it. Up and Down move the cursor and wrap; Home and End jump; Right
/// opens a submenu and Left returns to the parent; a letter jumps to the next
/// entry's label; Enter chooses. Hovering an entry that carries a submenu opens
/// it, after a dwell; <see cref="MenuHover"/> decides when the pointer has left.
///
/// A submenu is another <see cref="KitMenu"/> on the same overlay: dismissal
/// walks the arbiter's stack, so it reaches the whole chain from any member.
/// </summary>
public partial class KitMenu : PanelContainer
{
    private readonly VBoxContainer _list = new() { Name = "Items" };
    private ScrollContainer _scroll;

    private readonly IReadOnlyList<MenuEntry> _entries;
    private readonly List<KitMenuItem> _items = new();
    private readonly bool[] _focusable;

    private readonly List<string> _labels = new();
    private readonly MenuHover _hover = new(System.TimeProvider.System);
    private readonly TypeAhead _typeAhead = new(System.TimeProvider.System);

    private KitMenu _submenu;
    private int? _submenuItem;

    private KitMenu _parent;
    private KitOverlay _overlay;
    private System.Action _closed;

    public IReadOnlyList<KitMenuItem> Items => _items;

    /// <summary>The open submenu, or <c>null</c> once it closed.</summary>
    public KitMenu Submenu => _submenu is not null && IsOpenIn(_submenu) ? _submenu : null;

    public bool IsOpen => _overlay is not null && _overlay.IsOpen(this);

    public KitMenu() : this(System.Array.Empty<MenuEntry>()) { }

    private KitMenu(IReadOnlyList<MenuEntry> entries)
    {
        _entries = entries;
        // Separators stay false, so the list cursor passes over them.
        _focusable = new bool[entries.Count];

        Name = "KitMenu";
        ThemeTypeVariation = Variations.PanelPlate;
        MouseFilter = MouseFilterEnum.Stop;

        _list.AddThemeConstantOverride(ThemeItems.Separation, 0);
        _list.MouseFilter = MouseFilterEnum.Pass;
        AddChild(_list);

        for (var i = 0; i < entries.Count; i++)
        {
            var entry = entries[i];
            if (entry.IsSeparator)
            {
                // Separators keep a null slot, so one index addresses _entries, _items and
                // _focusable alike.
                _items.Add(null);
                _list.AddChild(KitDivider.Horizontal());
                continue;
            }

            var item = new KitMenuItem(entry) { MouseFilter = MouseFilterEnum.Pass };
            // A for loop shares one variable across closures; without this copy every entry would
            // choose entries.Count.
            var index = i;
            item.Pressed += () => Choose(index);
            // The keyboard cursor follows the pointer.
            item.MouseEntered += () => item.GrabFocus();
            item.GuiInput += (input) =>
            {
                if (Input(input, item))
                    item.AcceptEvent();
            };

            _items.Add(item);
            _focusable[i] = true;
            _list.AddChild(item);
        }

        // A menu is a container; the roles below it carry the meaning.
        this.AccessibilityName = "";

        this.Bind(
            () =>
            {
                if (_overlay is not null)
                    _overlay.Changed += OverlayChanged;
            },
            () =>
            {
                // Unhooked and cleared before freeing, so OverlayChanged is no longer reached
                // through Changed and IsOpen turns false.
                if (_overlay is not null)
                {
                    _overlay.Changed -= OverlayChanged;
                    _overlay = null;
                }

                QueueFree();
            });
    }

    /// <summary>Opens a menu with its top left corner at a point.</summary>
    public static KitMenu OpenAt(Control owner, IReadOnlyList<MenuEntry> entries, Vector2 at,
        System.Action closed = null)
    {
        System.ArgumentNullException.ThrowIfNull(owner);
        System.ArgumentNullException.ThrowIfNull(entries);

        // Only the root keeps the callback; submenus are built without one.
        var menu = new KitMenu(entries) { _closed = closed };
        menu.Open(owner, null, (size) => PopupPlacement.AtPoint(
            new LogicalPoint(at.X, at.Y), size, KitOverlay.Of(owner).Bounds));
        return menu;
    }

    /// <summary>Opens a menu below an anchor.</summary>
    public static KitMenu OpenBelow(Control anchor, IReadOnlyList<MenuEntry> entries, System.Action closed = null)
    {
        System.ArgumentNullException.ThrowIfNull(anchor);
        System.ArgumentNullException.ThrowIfNull(entries);

        var menu = new KitMenu(entries) { _closed = closed };
        var rect = anchor.GetGlobalRect();
        menu.Open(anchor, null, (size) => PopupPlacement.Below(
            Logical(rect), size, KitOverlay.Of(anchor).Bounds));
        return menu;
    }

    /// <summary>Closes this menu and any submenu of it. When it is not open this is a no-op.</summary>
    public void Close()
    {
        if (IsOpen)
            _overlay.Close(this);
    }

    /// <summary>Closes the whole chain of menus, from the root down.</summary>
    public void CloseAll()
    {
        // Closing the root closes every submenu below it.
        var root = this;
        while (root._parent is { } parent)
            root = parent;

        root.Close();
    }

    public override void _Process(double delta)
    {
        // Nothing to do until the hover timer reports an action.
        if (_hover.Poll() is not { } action)
            return;

        if (action.Kind == MenuHoverKind.Open)
            OpenSubmenu(action.Item, focus: false);
        else if (_submenu is not null && IsOpenIn(_submenu))
            _submenu.Close();
    }

    public override void _GuiInput(InputEvent @event)
    {
        // Motion over the gap between entries still feeds the corridor.
        if (@event is InputEventMouseMotion motion)
            Moved((GetGlobalTransform() * motion.Position));
    }

    /// <summary>Routes a pointer or key event that one of the entries got.</summary>
    private bool Input(InputEvent input, Control item)
    {
        switch (input)
        {
            case InputEventMouseMotion motion:
                // Item-local positions are turned global, the space ItemAt and the corridor work
                // in.
                Moved(item.GetGlobalTransform() * motion.Position);
                // Motion is not consumed, so the item still sees its own hover.
                return false;

            case InputEventKey key when key.Pressed:
                return Key(key);
        }

        return false;
    }

    private void Moved(Vector2 at)
    {
        var index = ItemAt(at);
        _hover.Move(
            new LogicalPoint(at.X, at.Y),
            index,
            index is int i && _entries[i].Submenu is not null);
    }

    private bool Key(InputEventKey key)
    {
        var focused = Focused();

        if (key.IsAction(UiActions.Down, exactMatch: true) || key.IsAction(UiActions.Up, exactMatch: true))
        {
            // Down steps by +1 and Up by -1; past the last entry the cursor wraps to the first.
            Focus(ListCursor.Move(Focusable(), focused, key.IsAction(UiActions.Down, exactMatch: true) ? 1 : -1, wrap: true));
            return true;
        }

        // The Home key works even where no action is bound to it.
        if (key.IsAction(UiActions.LineStart, exactMatch: true) || key.Keycode == Godot.Key.Home)
        {
            Focus(ListCursor.Home(Focusable()));
            return true;
        }

        if (key.IsAction(UiActions.LineEnd, exactMatch: true) || key.Keycode == Godot.Key.End)
        {
            Focus(ListCursor.End(Focusable()));
            return true;
        }

        if (key.IsAction(UiActions.Right, exactMatch: true))
        {
            // Right is consumed even when nothing opens, so it never leaves the menu.
            if (focused is int index && _entries[index].Submenu is not null && _entries[index].Disabled is null)
                OpenSubmenu(index, focus: true);

            return true;
        }

        if (key.IsAction(UiActions.Left, exactMatch: true))
        {
            // On the root menu Left does nothing but is still consumed.
            if (_parent is not null)
                Close();

            return true;
        }

        // Space and control characters are left out, and so are chords with a modifier.
        if (key.Unicode > ' ' && !key.CtrlPressed && !key.AltPressed && !key.MetaPressed)
        {
            // Rebuilt on each keystroke; a separator adds an empty label so positions match
            // entries.
            _labels.Clear();
            foreach (var item in _items)
                _labels.Add(item?.Text ?? "");

            // When nothing matches, Find's null leaves the focus where it was.
            Focus(_typeAhead.Find((char)key.Unicode, _labels, focused));
            return true;
        }

        return false;
    }

    private bool[] Focusable() => _focusable;

    private int? Focused()
    {
        // Outside the tree there is no viewport, and no entry counts as focused.
        var focus = GetViewport()?.GuiGetFocusOwner();
        for (int i = 0; i < _items.Count; i++)
        {
            if (_items[i] is { } item && item == focus)
                return i;
        }

        return null;
    }

    private void Focus(int? index)
    {
        if (index is not int i)
            return;

        // A separator's slot is null, so focusing it does nothing.
        if (_items[i] is not { } item)
            return;

        item.GrabFocus();
        // _scroll exists only when the menu was too short for its entries.
        _scroll?.EnsureControlVisible(item);
    }

    /// <summary>The entry under a point, in the menu's global coordinates.</summary>
    private int? ItemAt(Vector2 global)
    {
        for (var i = 0; i < _items.Count; i++)
        {
            if (_items[i] is { } item && item.GetGlobalRect().HasPoint(global))
                return i;
        }

        return null;
    }

    private void Open(Control owner, KitMenu parent, System.Func<LogicalSize, LogicalRect> place)
    {
        _parent = parent;
        _overlay = KitOverlay.Of(owner);
        _overlay.Show(this, OverlayKind.Popup, Dismissed, parent);

        // Example: a natural height of 600 in a window with room for 400 places the menu at 400,
        // which triggers the scroll below.
        var natural = GetCombinedMinimumSize();
        var placed = place(new LogicalSize(natural.X, natural.Y));

        // A window too short for every entry gives the menu a scroll of its
        // own, and the menu is placed again with room for the bar.
        if (placed.Height < natural.Y)
        {
            RemoveChild(_list);

            _scroll = new ScrollContainer
            {
                Name = "Scroll",
                HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
                VerticalScrollMode = ScrollContainer.ScrollMode.Auto,
                MouseFilter = MouseFilterEnum.Pass
            };
            _scroll.AddChild(_list);
            AddChild(_scroll);

            var bar = _scroll.GetVScrollBar().GetCombinedMinimumSize().X;
            // Only the width grows, by the bar's width; the height is again left to the placement
            // to cut down.
            placed = place(new LogicalSize(natural.X + bar, natural.Y));
        }

        Position = new Vector2((float)placed.X, (float)placed.Y);
        Size = new Vector2((float)placed.Width, (float)placed.Height);

        // The cursor starts on the first focusable entry.
        Focus(ListCursor.Home(Focusable()));
    }

    private void Dismissed()
    {
        // A submenu forwards the dismissal; only the root answers it.
        if (_parent is null)
            _closed?.Invoke();
    }

    private void OverlayChanged()
    {
        if (_overlay is null)
            return;

        // The submenu was dismissed from within (Escape while it held the
        // focus, outside press), and did not tell us.
        if (_submenu is not null && !_overlay.IsOpen(_submenu))
        {
            // Forgetting it lets the next open build a fresh submenu.
            _submenu = null;
            _submenuItem = null;
            _hover.Closed();
        }
    }

    private bool IsOpenIn(KitMenu menu) => _overlay is not null && _overlay.IsOpen(menu);

    private void Choose(int index)
    {
        var entry = _entries[index];
        // A disabled entry can hold focus, but choosing it does nothing.
        if (entry.Disabled is not null)
            return;

        if (entry.Submenu is not null)
        {
            OpenSubmenu(index, focus: true);
            return;
        }

        // The chain closes before the action runs, so the action sees no menu open.
        CloseAll();
        entry.Run?.Invoke();
    }

    /// <summary>Opens the submenu an entry carries, at its side of this menu. No-op otherwise.</summary>
    public KitMenu OpenSubmenu(int index)
    {
        OpenSubmenu(index, focus: true);
        return Submenu;
    }

    private void OpenSubmenu(int index, bool focus)
    {
        // Asking again for the submenu already open only moves its cursor.
        if (_submenuItem == index && _submenu is not null && IsOpenIn(_submenu))
        {
            // Already open: just bring its cursor to it.
            if (focus)
                _submenu.Focus(ListCursor.Home(_submenu.Focusable()));

            return;
        }

        // Only one submenu is open at a time; the old one closes even when the new entry cannot
        // open.
        if (_submenu is not null && IsOpenIn(_submenu))
            _submenu.Close();

        var entry = _entries[index];
        if (entry.Submenu is null || entry.Disabled is not null || _items[index] is not { } item)
            return;

        // Taken before the submenu opens, because its Open grabs focus for its first entry.
        var owner = GetViewport().GuiGetFocusOwner();

        var submenu = new KitMenu(entry.Submenu);
        var rect = GetGlobalRect();
        var entryRect = item.GetGlobalRect();

        // The entry's own line, lifted by the panel's top margin, so the
        // submenu's first entry lines up with the entry that opened it.
        var entryCut = GetThemeStylebox(ThemeItems.Panel).GetMargin(Side.Top);
        // Example: an entry at y 140 under a top margin of 6 gives a line at y 134.
        var line = new Rect2(rect.Position.X, entryRect.Position.Y - entryCut,
            rect.Size.X, entryRect.Size.Y);

        // The submenu lives on this menu's overlay, with this menu as its parent in the stack.
        submenu.Open(this, this, (size) => PopupPlacement.Beside(
            Logical(line), size, _overlay.Bounds));

        _submenu = submenu;
        _submenuItem = index;

        // While the submenu is open, the corridor points at it; once the
        // pointer leaves both, the hover timer decides for itself.
        var r = submenu.GetGlobalRect();
        // Read after Open, once the submenu has its final position and size.
        _hover.Opened(index, Logical(r));

        // A submenu opened by hover hands focus back, so the keyboard cursor stays in this menu.
        if (!focus && owner is not null && Godot.GodotObject.IsInstanceValid(owner))
            owner.GrabFocus();
    }

    private static LogicalRect Logical(Rect2 rect) => new(rect.Position.X, rect.Position.Y, rect.Size.X, rect.Size.Y);
}
