/*
 * Shows a list of choice options as a placed node under an anchor control, driven mainly by the
 * keyboard, and reports the chosen option's key through a callback. OpenBelow builds the list,
 * shows it in the anchor's overlay, fills it through Filter, then sizes, places and focuses it.
 * Filter rebuilds the row buttons from the options whenever the search text changes. Key handles
 * arrows, submit and type-ahead for both the search field and the rows, working on the shared
 * _visible list. Choose closes the overlay before passing the key on.
 */
using System.Linq;
using AlteTor.App.Kit;
using AlteTor.Localization;
using AlteTor.Game.Input;
using AlteTor.Game.Shell;
using AlteTor.Game.Theme;
using AlteTor.Workspace;
using Godot;

namespace AlteTor.Game.Kit;

/// Keyboard-only replacement for an OptionButton popup. A flat placed node (so it can sit at any x),
/// never a PopupPanel secondary window. Type-to-find works when no search field is shown.
public partial class KitSelectList : PanelContainer
{
    /// <summary>
    /// Compared with &gt;=, so a list of exactly 11 options already gets a search field, and with
    /// it loses type-ahead, which Key allows only when Search is null.
    /// </summary>
    private const int TypeFindThreshold = 11;
    private readonly VBoxContainer _rows = new() { Name = "Options" };
    private readonly ScrollContainer _scroll = new() { Name = "Scroll" };
    private readonly Label _empty = new() { ThemeTypeVariation = Variations.TextHint, Visible = false };
    /// <summary>
    /// Holds option/row pairs in display order; every index in Key and FocusRow refers to this
    /// list, which each Filter call rebuilds.
    /// </summary>
    private readonly List<(ChoiceOption Option, Button Row)> _visible = new();
    private readonly TypeAhead _typeAhead = new(TimeProvider.System);
    /// <summary>
    /// Reused buffer for the current row texts, filled anew on each type-ahead key.
    /// </summary>
    private readonly List<string> _labels = new();
    private readonly string? _selected;
    private readonly Action<string> _chosen;
    private KitOverlay? _overlay;

    /// <summary>
    /// Parameterless form gives an empty list with nothing selected and a callback that ignores the
    /// key.
    /// </summary>
    public KitSelectList() : this(Array.Empty<ChoiceOption>(), null, _ => { }) { }

    private KitSelectList(IReadOnlyList<ChoiceOption> options, string? selected, Action<string> chosen)
    {
        _options = options;
        _selected = selected;
        _chosen = chosen;
        Name = "SelectList";
        ThemeTypeVariation = Variations.PanelPlate;
        MouseFilter = MouseFilterEnum.Stop;
        var column = new VBoxContainer { ThemeTypeVariation = Variations.GapXs };
        // At eleven or more options a search line appears; shorter lists are reached by the arrow keys
        // and type-ahead.
        if (options.Count >= TypeFindThreshold)
        {
            Search = new KitTextInput(() => L.Kit.Select.Search) { Name = "Search" };
            KitBindings.BindLocale(Search,
                localizer => Search.AccessibilityName = localizer.Text(L.Kit.Select.Search));
            Search.TextChanged += Filter;
            // Keys from the search field go through Key with fromSearch set, so Enter there picks
            // the first visible row; handled keys are accepted so they go no further.
            Search.GuiInput += input =>
            {
                if (input is InputEventKey key && key.Pressed && Key(key, fromSearch: true))
                    Search.AcceptEvent();
            };
            column.AddChild(Search);
        }
        _scroll.HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled;
        _scroll.SizeFlagsVertical = SizeFlags.ExpandFill;
        _rows.AddThemeConstantOverride(ThemeItems.Separation, 0);
        _rows.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _scroll.AddChild(_rows);
        column.AddChild(_scroll);
        column.AddChild(_empty);
        AddChild(column);
        // On close, forget the overlay and free the list.
        NodeBindings.Bind(this, () => { }, () =>
        {
            _overlay = null;
            QueueFree();
        });
    }

    public KitTextInput? Search { get; }
    /// <summary>
    /// Builds a new array on each call; its buttons are freed once the next Filter runs.
    /// </summary>
    public IReadOnlyList<Button> Rows => [.. _visible.Select(pair => pair.Row)];
    /// <summary>
    /// True only while an overlay is set and reports this list as open; the close binding clears
    /// _overlay.
    /// </summary>
    public bool IsOpen => _overlay != null && _overlay.IsOpen(this);

    /// Opens the list as a placed flat node under anchor, clear of every edge, with focus on the
    /// checked option (or on the search field when there is one).
    public static KitSelectList OpenBelow(Control anchor, IReadOnlyList<ChoiceOption> options,
        string? selected, Action<string> chosen)
    {
        ArgumentNullException.ThrowIfNull(anchor);
        var list = new KitSelectList(options, selected, chosen);
        list._overlay = KitOverlay.Of(anchor);
        list._overlay.Show(list, OverlayKind.Popup);
        // Rows are built before measuring, since the width and height below come from them.
        list.Filter("");
        var rect = anchor.GetGlobalRect();
        var rows = list._rows.GetCombinedMinimumSize().Y;
        // Width is at least the anchor's width, otherwise the widest row plus the panel style's
        // horizontal margins plus 12; for example, anchor 120, rows 150, margins 8 gives max(120,
        // 170) = 170.
        var width = Math.Max(rect.Size.X, list._rows.GetCombinedMinimumSize().X
            + list.GetThemeStylebox(ThemeItems.Panel).GetMinimumSize().X + 12);
        // The rows' full height is added to the list's own minimum height because the scroll area
        // does not count its content's height.
        var preferred = new LogicalSize(width, list.GetCombinedMinimumSize().Y + rows);
        var placed = PopupPlacement.Below(new LogicalRect(rect.Position.X, rect.Position.Y,
            rect.Size.X, rect.Size.Y), preferred, list._overlay.Bounds);
        // Both the position and the size come from the placement result, which may be smaller than
        // the preferred size.
        list.Position = new Vector2((float)placed.X, (float)placed.Y);
        list.Size = new Vector2((float)placed.Width, (float)placed.Height);
        if (list.Search != null) list.Search.GrabFocus();
        else list.FocusRow(Math.Max(0, list._visible.FindIndex(pair => pair.Option.Key == selected)));
        return list;
    }

    public void Close()
    {
        // Does nothing when already closed, so calling Close more than once is harmless.
        if (IsOpen) _overlay!.Close(this);
    }

    private void Filter(string query)
    {
        // Old rows are queued for freeing and dropped first, so the list always shows just the
        // options matching the current query.
        foreach (var (_, row) in _visible) row.QueueFree();
        _visible.Clear();
        var localizer = AppHost.Of(this).Localizer;
        var folded = TextFolding.Fold(query.Trim());
        foreach (var option in _options)
        {
            // Query and label are folded before matching; the row keeps showing the plain label.
            var label = option.Label().Resolve(localizer);
            // An empty query after trimming keeps every option; otherwise it is an ordinal
            // substring test on folded text.
            if (folded.Length > 0 && !TextFolding.Fold(label).Contains(folded, StringComparison.Ordinal)) continue;
            var row = new Button
            {
                Text = label,
                ThemeTypeVariation = Variations.MenuItem,
                Alignment = HorizontalAlignment.Left,
                FocusMode = FocusModeEnum.All,
                MouseFilter = MouseFilterEnum.Pass,
                MouseDefaultCursorShape = CursorShape.PointingHand,
                Icon = option.Key == _selected ? Icons.Get(Icon.Check, 16) : Blank,
                AccessibilityName = label,
            };
            // Copied into a local per option so each Pressed handler chooses its own option.
            var key = option.Key;
            row.Pressed += () => Choose(key);
            // Hovering moves focus, so arrow keys go on from the row under the mouse.
            row.MouseEntered += () => row.GrabFocus();
            row.GuiInput += input =>
            {
                if (input is InputEventKey press && press.Pressed && Key(press, fromSearch: false))
                    row.AcceptEvent();
            };
            _visible.Add((option, row));
            _rows.AddChild(row);
        }
        _empty.Visible = _visible.Count == 0;
        _empty.Text = _empty.Visible ? localizer.Text(L.Kit.Select.NoMatch(query.Trim())) : "";
    }

    private bool Key(InputEventKey key, bool fromSearch)
    {
        // Index of the focused row, or -1 when focus is on the search field or elsewhere.
        var current = -1;
        for (var i = 0; i < _visible.Count; i++)
            if (_visible[i].Row.HasFocus()) current = i;
        if (key.IsAction(UiActions.Down, true))
        {
            // From outside the rows Down goes to the first row; on the last row it stays there,
            // e.g. 5 rows with current 4 gives min(5, 4) = 4.
            FocusRow(current < 0 ? 0 : Math.Min(current + 1, _visible.Count - 1));
            return true;
        }
        if (key.IsAction(UiActions.Up, true))
        {
            // Up from the first row, or from the search field, goes to the search field when there
            // is one; without it focus stays on row 0.
            if (current <= 0 && Search != null) Search.GrabFocus();
            else FocusRow(Math.Max(current - 1, 0));
            return true;
        }
        if (fromSearch && key.IsAction(UiActions.TextSubmit, true))
        {
            // With no matches nothing is chosen, but the key is still consumed.
            if (_visible.Count > 0) Choose(_visible[0].Option.Key);
            return true;
        }
        // Only printable characters above space with no modifier start type-ahead, and the key is
        // consumed even when nothing matches.
        if (!fromSearch && Search == null && key.Unicode > 32
            && !key.CtrlPressed && !key.AltPressed && !key.MetaPressed)
        {
            _labels.Clear();
            foreach (var pair in _visible) _labels.Add(pair.Row.Text);
            // The search starts from the focused row when there is one.
            if (_typeAhead.Find((char)key.Unicode, _labels, current >= 0 ? current : null) is { } found)
                FocusRow(found);
            return true;
        }
        return false;
    }

    private void FocusRow(int index)
    {
        // Out-of-range indexes are ignored, which covers an empty list.
        if (index < 0 || index >= _visible.Count) return;
        _visible[index].Row.GrabFocus();
        _scroll.EnsureControlVisible(_visible[index].Row);
    }

    private void Choose(string key)
    {
        // The list is closed before the callback runs, so the callback already sees it closed.
        Close();
        _chosen(key);
    }

    /// <summary>
    /// One blank texture shared by all lists, created on first use.
    /// </summary>
    private static ImageTexture? _blank;

    /// Keeps the rows on one edge with and without a checked row carrying the glyph.
    private static ImageTexture Blank => _blank ??= ImageTexture.CreateFromImage(
        Image.CreateEmpty(16, 16, false, Image.Format.Rgba8));
    /// <summary>
    /// Labels are resolved again from these options on every Filter call.
    /// </summary>
    private readonly IReadOnlyList<ChoiceOption> _options;
}
