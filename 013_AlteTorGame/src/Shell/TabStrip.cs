/*
 * Lays out one tab group's tabs in a clipped row, adds scroll arrows and a full-list chevron when
 * they don't fit, and scrolls the row. Build wires the strip to the shell; it must run before
 * Sync, because Sync hands the stored shell to each new TabView. Sync reconciles the views with
 * the workspace group and calls Arrange. Arrange gets widths from Widths, decides overflow, keeps
 * the active tab visible unless the user scrolled, and positions tabs and arrows. After a close
 * from this strip with the pointer inside, widths stay frozen until the pointer leaves.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using Workspace = AlteTor.Workspace;
using L = AlteTor.Localization.L;
using Msg = AlteTor.Localization.Msg;
using Icon = AlteTor.Game.Theme.Icon;
using T = AlteTor.Game.Theme.Variations;

namespace AlteTor.Game.Shell;

/// <summary>
/// One group's row of tabs. <para>
/// With more tabs than fit, the row scrolls behind two arrows and a chevron opens the complete
/// list; [close.all-tabs].
/// </para></summary>
public partial class TabStrip : Control
{
    /// <summary>
    /// Used as both width and height of each arrow button, so the three together take 66 pixels off
    /// the right edge when overflowing.
    /// </summary>
    const float ArrowWidth = 22;
    /// <summary>
    /// Pixels per wheel notch, scaled by the event's Factor in _GuiInput.
    /// </summary>
    const float WheelStep = 64;

    /// <summary>
    /// Views are kept by panel id so Sync reuses them; _order holds the same views in the group's
    /// order for layout.
    /// </summary>
    readonly Dictionary<Workspace.PanelId, TabView> _tabs = [];
    readonly List<TabView> _order = [];
    readonly Control _clip = new();
    readonly Button _left = new();
    readonly Button _right = new();
    readonly Button _all = new();
    AllTabsList? _allTabs;
    ShellContext _shell = null!;
    Workspace.GroupId _group;
    /// <summary>
    /// Horizontal offset of the row inside _clip, clamped by Arrange to 0 through total width minus
    /// viewport width.
    /// </summary>
    float _scroll;
    /// <summary>
    /// While set, Widths returns _frozenWidths and Arrange neither recomputes for the arrows nor
    /// auto-scrolls.
    /// </summary>
    bool _frozen;
    float[] _frozenWidths = Array.Empty<float>();
    bool _pointerInside;
    /// <summary>
    /// Set by ScrollBy and cleared by Sync when the active panel changes; while set, Arrange leaves
    /// _scroll where the user put it.
    /// </summary>
    bool _userScrolled;
    Workspace.PanelId? _active;

    /// <summary>Tabs in document order.</summary>
    public IReadOnlyList<TabView> Tabs => _order;
    /// <summary>True when the tabs don't fit - only then the chevrons appear. [close.all-tabs]</summary>
    public bool Overflowing { get; private set; }
    /// <summary>The viewport's rectangle in the strip's own coordinates.</summary>
    public Rect2 Viewport => new(_clip.Position, _clip.Size);

    public void Build(ShellContext shell, Workspace.GroupId group)
    {
        _shell = shell;
        _group = group;
        Name = nameof(TabStrip);
        MouseFilter = MouseFilterEnum.Pass;
        ClipContents = true;

        _clip.Name = "Tabs";
        _clip.ClipContents = true;
        _clip.MouseFilter = MouseFilterEnum.Pass;
        AddChild(_clip);

        // Both arrows go through ScrollBy, so pressing them also marks the position as
        // user-chosen.
        Arrow(_left, Icon.ChevronLeft, () => ScrollBy(-160), L.Tab.ScrollLeft);
        Arrow(_right, Icon.ChevronRight, () => ScrollBy(160), L.Tab.ScrollRight);
        Arrow(_all, Icon.ChevronDown, ShowAllTabs, L.Tab.AllTabs);

        Resized += Arrange;
        MouseEntered += () => _pointerInside = true;
        MouseExited += OnPointerLeft;
        shell.ClosedFromStrip += OnClosedFromStrip;
        // Unsubscribes so the shell's event no longer reaches a strip that has left the tree.
        TreeExiting += () => shell.ClosedFromStrip -= OnClosedFromStrip;

        NodeBindings.Bind(this,
            () => shell.Localizer.LocaleChanged += Arrange,
            () => shell.Localizer.LocaleChanged -= Arrange);
    }

    /// <summary>The tab for a panel, if this group holds it.</summary>
    public TabView? TabOf(Workspace.PanelId id) => _tabs.GetValueOrDefault(id);

    public void Sync(Workspace.TabGroup group, bool focused)
    {
        ArgumentNullException.ThrowIfNull(group);
        var present = new HashSet<Workspace.PanelId>();
        _order.Clear();
        foreach (var tab in group.Tabs)
        {
            present.Add(tab.Id);
            if (!_tabs.TryGetValue(tab.Id, out var view))
            {
                view = new TabView();
                view.Build(_shell, tab.Id);
                _clip.AddChild(view);
                _tabs[tab.Id] = view;
            }
            view.Sync(tab, tab.Id == group.ActiveId, focused);
            _order.Add(view);
        }
        // Iterates a copy because removing entries while enumerating the dictionary itself would
        // throw.
        foreach (var (id, view) in new List<KeyValuePair<Workspace.PanelId, TabView>>(_tabs))
            if (!present.Contains(id))
            {
                _tabs.Remove(id);
                view.QueueFree();
            }

        // Only a change of active panel re-enables auto-scroll; resyncing the same active tab
        // keeps the user's scroll.
        if (_active != group.ActiveId)
            _userScrolled = false; // switching panels brings this one into view [close.all-tabs]
        _active = group.ActiveId;
        Arrange();
    }

    public override void _GuiInput(InputEvent @event)
    {
        if (@event is InputEventMouseButton { Pressed: true } wheel)
        {
            var step = wheel.ButtonIndex switch
            {
                MouseButton.WheelUp or MouseButton.WheelLeft => -WheelStep,
                MouseButton.WheelDown or MouseButton.WheelRight => WheelStep,
                _ => 0f,
            };
            if (step != 0)
            {
                // Math.Max keeps at least one full step, so a Factor of 0.3 still moves 64 pixels
                // and a Factor of 2 moves 128.
                ScrollBy(step * Math.Max(1, wheel.Factor));
                // Only wheel events are consumed; clicks and other buttons pass on unhandled.
                AcceptEvent();
            }
        }
    }

    void Arrow(Button button, Icon icon, Action pressed, Msg tooltip)
    {
        button.ThemeTypeVariation = T.ButtonIcon;
        button.Icon = Game.Theme.Icons.Get(icon, 14);
        button.IconAlignment = HorizontalAlignment.Center;
        button.FocusMode = FocusModeEnum.None;
        button.CustomMinimumSize = new(ArrowWidth, ArrowWidth);
        button.Visible = false;
        button.MouseDefaultCursorShape = CursorShape.PointingHand;
        button.Pressed += pressed;
        // Rerun on every locale change through the binding below, so the tooltip follows the
        // language.
        void Refresh() => button.TooltipText = _shell.Text(tooltip);
        Refresh();
        NodeBindings.Bind(button,
            () => _shell.Localizer.LocaleChanged += Refresh,
            () => _shell.Localizer.LocaleChanged -= Refresh);
        AddChild(button);
    }

    /// <summary>A group in this strip closed, so wheel input from this same frame must have no
    /// target left to move: freeze the tabs where they are, short one, until the pointer goes
    /// off and the strip can settle things [close.all-tabs].</summary>
    void OnClosedFromStrip(Workspace.GroupId group)
    {
        if (group == _group && _pointerInside)
            _frozen = true;
    }

    void OnPointerLeft()
    {
        _pointerInside = false;
        // A reported exit while the pointer is still inside the strip's rectangle is ignored and
        // any freeze is kept.
        if (new Rect2(Vector2.Zero, Size).HasPoint(GetLocalMousePosition()))
        {
            _pointerInside = true;
            return;
        }
        if (_frozen)
        {
            _frozen = false;
            Arrange();
        }
    }

    /// <summary>Each tab's natural width, shrunk proportionally when the row must still fit.</summary>
    float[] Widths(float available)
    {
        var count = _order.Count;
        var widths = new float[count];
        // While frozen, the widths stay where they are [close.all-tabs].
        if (_frozen && _frozenWidths.Length >= count)
        {
            for (var i = 0; i < count; i++)
                widths[i] = _frozenWidths[Math.Min(i, _frozenWidths.Length - 1)];
            return widths;
        }
        var total = 0f;
        for (var i = 0; i < count; i++)
        {
            widths[i] = _order[i].NaturalWidth;
            total += widths[i];
        }
        // Tabs keep their natural widths whenever the row fits.
        if (total <= available || count == 0)
            return widths;
        // Slack is each width's excess over 108, and factor takes the needed share of it. For
        // widths 200 and 150 in 300: short 50, slack 134, factor about 0.373, giving about 165.7
        // and 134.3.
        var slack = 0f;
        foreach (var w in widths)
            slack += w - 108;
        var short_ = total - available;
        var factor = slack > 0 ? Math.Min(1f, short_ / slack) : 1f;
        for (var i = 0; i < count; i++)
            widths[i] -= (widths[i] - 108) * factor;
        return widths;
    }

    void Arrange()
    {
        var width = Size.X;
        var widths = Widths(width);
        var total = widths.Sum();
        // The 0.5 tolerance stops rounding error from showing arrows when the row fits exactly.
        Overflowing = total > width + 0.5f;

        var arrows = Overflowing ? ArrowWidth * 3 : 0;
        if (Overflowing && !_frozen)
        {
            // Overflow is decided on the full width, then widths are shrunk again for the narrower
            // viewport left beside the arrows.
            widths = Widths(width - arrows); // recompute for the room the arrows leave
            total = widths.Sum();
        }

        _clip.Position = Vector2.Zero;
        _clip.Size = new(Math.Max(0, width - arrows), Size.Y);
        if (!_userScrolled && !_frozen)
            KeepActiveInView(widths);
        _scroll = Math.Clamp(_scroll, 0, Math.Max(0, total - _clip.Size.X));

        var x = -_scroll;
        for (var i = 0; i < _order.Count; i++)
        {
            var tab = _order[i];
            // Tabs sit at the strip's bottom edge, whatever its height.
            tab.Position = new(x, Size.Y - TabView.TabHeight);
            tab.Size = new(widths[i], TabView.TabHeight);
            x += widths[i];
        }
        // The last unfrozen layout is what a later freeze holds on to.
        if (!_frozen)
            _frozenWidths = widths;

        _left.Visible = Overflowing;
        _right.Visible = Overflowing;
        _all.Visible = Overflowing;
        var mid = (Size.Y - ArrowWidth) / 2;
        _left.Position = new(width - ArrowWidth * 3, mid);
        _right.Position = new(width - ArrowWidth * 2, mid);
        _all.Position = new(width - ArrowWidth, mid);
        // The 0.5 tolerances disable each arrow at its end of the scroll range.
        _left.Disabled = _scroll <= 0.5f;
        _right.Disabled = _scroll >= total - _clip.Size.X - 0.5f;
    }

    public void ScrollBy(float delta)
    {
        _userScrolled = true; // until you switch panels, leave where you put it [close.all-tabs]
        _scroll += delta;
        Arrange();
    }

    void KeepActiveInView(float[] widths)
    {
        // Moves _scroll just far enough: with 120-pixel tabs, active index 3 (360 to 480) and a
        // 300-pixel view at scroll 0, scroll becomes 180.
        var index = _order.FindIndex(tab => tab.PanelId == _active);
        if (index < 0)
            return;
        var left = 0f;
        for (var i = 0; i < index; i++)
            left += widths[i];
        var right = left + widths[index];
        var view = _clip.Size.X;
        if (left < _scroll)
            _scroll = left;
        else if (right > _scroll + view)
            _scroll = right - view;
    }

    /// <summary>
    /// The list is created and added as a child on first use, then reused.
    /// </summary>
    public AllTabsList AllTabs
    {
        get
        {
            if (_allTabs is null)
            {
                _allTabs = new();
                _allTabs.Build(_shell, _group);
                AddChild(_allTabs);
            }
            return _allTabs;
        }
    }

    void ShowAllTabs()
    {
        // Size is in canvas units, so it is scaled by the window's ContentScaleFactor to put the
        // list just below the chevron in screen coordinates.
        var origin = _all.GetScreenPosition() + new Vector2(0, _all.Size.Y * GetWindow().ContentScaleFactor);
        AllTabs.Open(origin);
    }
}
