/*
 * A popup window listing one tab group's panels under section headers, filtered by a search field.
 * Build runs once with the shell and the group id. Open then clears the search, refills the rows,
 * sizes the window from its content at the stage's scale factor, and focuses the search field.
 * Fill rebuilds the ItemList together with a parallel list holding each row's panel id, or null
 * for headers, so a row index maps straight to a panel. Choose hides the popup, activates the
 * panel and focuses its group. Enter picks the first panel, and Down moves focus into the list.
 */
using System.Collections.Generic;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using AlteTor.Workspace;
using Godot;

namespace AlteTor.Game.Shell;

/// <summary>
/// The per-group tab list — a searchable list of the group's panels under section headers,
/// with per-entry icons. Activates a panel without leaving the chrome.
/// </summary>
public partial class AllTabsList : PopupPanel
{
    private const float ListWidth = 320f;
    private const float RowHeight = 28;
    private const int VisibleRows = 14;

    private readonly VBoxContainer _column = new();
    private readonly LineEdit _search = new();
    private readonly ItemList _list = new();
    /// <summary>
    /// Kept index-aligned with the ItemList items, holding null for header rows. Both are cleared
    /// together at the start of Fill.
    /// </summary>
    private readonly List<PanelId?> _rows = new();

    private ShellContext _shell = null!;
    private GroupId _group;

    /// <summary>The search field, exposed so callers can drive the popup.</summary>
    public LineEdit Search => _search;

    public IReadOnlyList<PanelId?> Rows => _rows;

    public ItemList List => _list;

    public void Build(ShellContext shell, GroupId group)
    {
        _shell = shell;
        _group = group;
        Name = "AllTabs";

        _column.AddThemeConstantOverride("separation", 6);
        AddChild(_column);

        _search.ClearButtonEnabled = true;
        // Each keystroke refilters by rebuilding every row.
        _search.TextChanged += _ => Fill();
        _search.TextSubmitted += _ => ChooseFirst();
        _search.GuiInput += OnSearchInput;
        _column.AddChild(_search);

        _list.SelectMode = ItemList.SelectModeEnum.Single;
        // AllowReselect lets a click on the already selected row still choose it.
        _list.AllowReselect = true;
        _list.ItemActivated += index => Choose((int)index);
        _list.ItemClicked += (index, _, button) =>
        {
            // Only the left button chooses; other buttons just select.
            if (button == (long)MouseButton.Left)
                Choose((int)index);
        };
        _column.AddChild(_list);
    }

    public void Open(Vector2 screenPosition)
    {
        _search.PlaceholderText = _shell.Text(L.Tab.SearchTabs);
        _search.Text = "";

        Fill();

        float scale = _shell.Stage.GetWindow().ContentScaleFactor;
        ContentScaleFactor = scale;

        // The popup is a separate window, so it is sized explicitly from its contents at the
        // stage window's content scale factor.
        Vector2 content = _column.GetCombinedMinimumSize() + new Vector2(16, 16);
        // The window rectangle is in screen pixels, so the content size is scaled. For example, a
        // content width of 336 at scale 1.5 gives 504.
        Popup(new Rect2I(
            (Vector2I)screenPosition,
            new Vector2I(Mathf.RoundToInt(content.X * scale), Mathf.RoundToInt(content.Y * scale))));

        _search.GrabFocus();
    }

    /// <summary>Rebuilds the rows against the current contents and search text.</summary>
    public void Fill()
    {
        _list.Clear();
        _rows.Clear();

        TabGroup? group = _shell.Layout.Group(_group);
        // If the group no longer exists, the list stays empty, and both Choose and ChooseFirst do
        // nothing.
        if (group == null)
            return;

        var sections = AlteTor.App.Shell.AllTabs.Of(group,
            address => _shell.Text(AlteTor.App.Shell.PanelCatalog.Title(address)),
            _search.Text);

        // This message is a header row with a null id, so Enter cannot activate it.
        if (sections.Count == 0)
            Header(_shell.Text(L.Tab.NoTabsFound));

        foreach (var section in sections)
        {
            Header(_shell.Text(section.Name));

            foreach (var item in section.Items)
            {
                int row = _list.AddItem(item.Title,
                    Icons.Get(Icons.For(item.Icon), 16), true);
                if (item.Active)
                    _list.SetItemCustomFgColor(row, GamePalette.Accent);
                _list.SetItemTooltip(row, item.Title);
                _rows.Add(item.Id);
            }
        }

        // The height is clamped between one and fourteen rows. Zero items gives 28, and twenty
        // items gives 14 × 28 = 392, with the rest scrolling.
        int visible = Mathf.Clamp(_list.ItemCount, 1, VisibleRows);
        _list.CustomMinimumSize = new Vector2(ListWidth, visible * RowHeight);
    }

    public void Choose(int row)
    {
        // Rejects out-of-range indices and header rows. This also covers the -1 that ChooseFirst
        // passes when no panel rows exist.
        if (row < 0 || row >= _rows.Count || _rows[row] is not { } id)
            return;

        // The popup closes before activation.
        Hide();
        _shell.Layout.Activate(id);

        // The group is looked up after Activate, from the panel id itself.
        TabGroup? group = _shell.Layout.GroupOf(id);
        if (group != null)
            _shell.Layout.FocusGroup(group.Id);
    }

    /// <summary>A non-selectable section header — an upper-case, muted label.</summary>
    private void Header(string text)
    {
        // The row is added unselectable and disabled, so neither clicks nor activation treat it as
        // a panel.
        int row = _list.AddItem(text.ToUpperInvariant(), null, selectable: false);
        _list.SetItemDisabled(row, true);
        _list.SetItemCustomFgColor(row, GamePalette.TextMuted);
        _rows.Add(null);
    }

    private void ChooseFirst()
    {
        int row = _rows.FindIndex(r => r != null);
        Choose(row);
    }

    private void OnSearchInput(InputEvent @event)
    {
        if (@event is InputEventKey { Pressed: true, Keycode: Key.Down })
        {
            int row = _rows.FindIndex(r => r != null);
            if (row >= 0)
            {
                _list.GrabFocus();
                _list.Select(row, true);
                _list.EnsureCurrentIsVisible();
            }

            // Down is consumed even when there is no panel row to move to, so the search field
            // never handles it itself.
            _search.AcceptEvent();
        }
    }
}
