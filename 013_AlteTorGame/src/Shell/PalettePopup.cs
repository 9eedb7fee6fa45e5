using System.Collections.Generic;
using AlteTor.App.CommandPalette;
using AlteTor.App.Shell;
using AlteTor.Game.Input;
using AlteTor.Game.Kit;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using AlteTor.Workspace;
using Godot;

namespace AlteTor.Game.Shell;

/// <summary>Command palette.</summary>
public partial class PalettePopup : PanelContainer
{
  private const int Width = 640;
  private const int Margin = 16;
  private const int IconSize = 16;
  private const int PageRows = 8;

  /// <summary>Query field.</summary>
  public KitTextInput Field { get { return _field; } }

  /// <summary>Current results.</summary>
  public PaletteResults Results { get { return _results; } }

  /// <summary>The selected row index.</summary>
  public int Selected { get { return _rows.Count == 0 ? -1 : _selected; } }

  /// <summary>Row controls, in display order.</summary>
  public IReadOnlyList<Control> RowViews { get { return _rows; } }

  /// <summary>Whether the popup is the active overlay entry.</summary>
  public bool IsOpen { get { return _overlay != null && _overlay.IsOpen(this); } }


  private readonly ShellContext _shell;
  private readonly AlteTor.App.CommandPalette.PaletteSession _session;
  private readonly KitTextInput _field = null!;
  private readonly ScrollContainer _scroll;
  private readonly VBoxContainer _list;
  private readonly VBoxContainer _empty;
  private readonly Label _emptyTitle;
  private readonly Label _emptyHint;
  private readonly Label _keys;
  private readonly List<RowView> _rows;

  private AlteTor.App.CommandPalette.PaletteResults _results = new(System.Array.Empty<PaletteRow>(), null, null);
  private KitOverlay? _overlay;
  private int _selected;

  /// <summary>Editor and component-test constructor only.</summary>
  public PalettePopup() : this(null!) { }

  /// <summary>Builds the popup for a shell.</summary>
  public PalettePopup(ShellContext shell)
  {
    Name = "PalettePopup";
    ThemeTypeVariation = Variations.PanelPlate;
    // A click between rows reaches nothing behind the popup.
    MouseFilter = MouseFilterEnum.Stop;

    _field = new KitTextInput(() => (UiText)Localization.L.Palette.Placeholder) { Name = "Search" };
    _field.RightIcon = Icons.Get(Icon.Search, IconSize);

    _scroll = new ScrollContainer { Name = "Scroll" };
    _list = new VBoxContainer { Name = "Rows" };
    _empty = new VBoxContainer { Name = "Empty", Visible = false };
    _emptyTitle = new Label { Name = "Title" };
    _emptyHint = new Label { Name = "Hint" };
    _keys = new Label { Name = "Keys" };
    _rows = new List<RowView>();

    if (shell == null)
    {
      // Editor and component tests only. Nothing opens the popup without a shell.
      _session = null!;
      return;
    }

    _shell = shell;
    _session = new AlteTor.App.CommandPalette.PaletteSession(shell.Layout, shell.Localizer, shell.Recency, shell, shell.Host.Admin.Active.Value);

    var column = new VBoxContainer { Name = "Column", ThemeTypeVariation = Variations.GapXs };

    _field.TextChanged += (_) => Search();
    _field.GuiInput += OnFieldInput;
    column.AddChild(_field);

    _scroll.HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled;
    _scroll.MouseFilter = MouseFilterEnum.Pass;
    _list.SizeFlagsHorizontal = SizeFlags.ExpandFill;
    _list.AddThemeConstantOverride(ThemeItems.Separation, 0);
    _list.MouseFilter = MouseFilterEnum.Pass;
    _scroll.AddChild(_list);
    column.AddChild(_scroll);

    _emptyTitle.ThemeTypeVariation = Variations.TextLabel;
    _emptyTitle.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
    _emptyHint.ThemeTypeVariation = Variations.TextHint;
    _emptyHint.AutowrapMode = TextServer.AutowrapMode.WordSmart;
    _empty.AddChild(_emptyTitle);
    _empty.AddChild(_emptyHint);
    column.AddChild(_empty);

    column.AddChild(new HSeparator { Name = "Rule" });
    _keys.ThemeTypeVariation = Variations.TextHint;
    column.AddChild(_keys);

    AddChild(column);

    KitBindings.BindLocale(this, Translate);

    NodeBindings.Bind(this,
        subscribe: () => { },
        unsubscribe: () =>
        {
          // Leaving the tree drops the overlay, so IsOpen reads false, and frees the popup. A
          // popup is not reused after it closes.
          _overlay = null;
          QueueFree();
        });
  }

  // Presentation.

  /// <summary>Sizes, populates and shows over the overlay layer.</summary>
  public void ShowIn(KitOverlay overlay)
  {
    System.ArgumentNullException.ThrowIfNull(overlay);
    _overlay = overlay;
    overlay.Show(this, OverlayKind.Popup);
    Search();
    _field.GrabFocus();
    // Deferred so Fit runs after the overlay has placed the popup in the tree; otherwise Fit
    // returns without sizing.
    Callable.From(Fit).CallDeferred();
  }

  /// <summary>Closes through the overlay route.</summary>
  public void Close()
  {
    if (IsOpen)
    {
      _overlay!.Close(this);
    }
  }

  /// <summary>Selects existing query text.</summary>
  public void SelectQuery()
  {
    _field.GrabFocus();
    _field.SelectAll();
  }

  /// <summary>Replaces the query and searches.</summary>
  public void Type(string query)
  {
    _field.Text = query;
    _field.CaretColumn = query.Length;
    Search();
  }

  /// <summary>Moves the selection, wrapping at either end.</summary>
  public void Move(int delta)
  {
    if (_rows.Count == 0)
    {
      return;
    }
    // C# remainder keeps the dividend's sign, so the count is added before the second modulo. With
    // 5 rows, moving -1 from row 0 gives (-1 % 5 + 5) % 5 = 4.
    Select(((_selected + delta) % _rows.Count + _rows.Count) % _rows.Count);
  }

  /// <summary>Runs the selected row. Returns whether it ran something.</summary>
  public bool Choose(PaletteOpening opening = PaletteOpening.Here)
  {
    // With no rows nothing runs and false is returned, so Enter on an empty result list does
    // nothing.
    return _rows.Count > 0 && Choose(_rows[_selected].Row, opening);
  }

  private bool Choose(PaletteRow row, PaletteOpening opening)
  {
    // Returning before Close leaves the popup open on a disabled row.
    if (!row.Entry.Enabled)
    {
      // A disabled row does nothing.
      return false;
    }

    // The palette leaves the overlay before the action runs.
    Close();
    _session.Choose(row, opening);

    // Only an in-place opening of these targets hands focus back to the workspace. Splits, new
    // windows and settings addresses keep whatever focus the action gave.
    if (opening == PaletteOpening.Here &&
        row.Entry.Target is PaletteTarget.Focus or PaletteTarget.Layout or PaletteTarget.Run { Action: ShellAction.RestoreLayout } or PaletteTarget.Open { Address.Type: not "settings" })
    {
      // The overlay layer comes off display before the content grabs.
      Callable.From(FocusPanel).CallDeferred();
    }
    return true;
  }

  /// <summary>Gives focus to the view of the focused group.</summary>
  private void FocusPanel()
  {
    GroupId? id = _shell.Layout.FocusedGroupId;
    if (id is not { } group)
    {
      return;
    }
    GroupView? view = _shell.Views?.Groups.GetValueOrDefault(group);
    // A group that is not visible keeps focus where it is.
    if (view != null && view.IsVisibleInTree())
    {
      view.TakeFocus();
    }
  }

  // Rendering.

  private void Translate(Localizer localizer)
  {
    _field.AccessibilityName = localizer.Text(L.Palette.Title);
    _keys.Text = localizer.Text(L.Palette.Keys(
        new KeyChord("Enter", false, false, false).Label(ShellInput.IsMac),
        new KeyChord("Enter", true, false, false).Label(ShellInput.IsMac),
        new KeyChord("Enter", false, true, false).Label(ShellInput.IsMac),
        new KeyChord("Escape", false, false, false).Label(ShellInput.IsMac)));

    // A popup that was never shown has no overlay.
    if (_overlay != null)
    {
      // A language change re-runs the search so the rows show the new text.
      Search();
    }
  }

  /// <summary>Runs the query and rebuilds the rows under their group headings, or the empty state.</summary>
  private void Search()
  {
    _results = _session.Search(_field.Text);

    foreach (Node child in _list.GetChildren())
    {
      _list.RemoveChild(child);
      child.QueueFree();
    }
    _rows.Clear();

    PaletteGroup? shown = null;
    foreach (PaletteRow row in _results.Rows)
    {
      // A heading opens each group that has one; plain results have none.
      if (row.Group != shown && Heading(row.Group) is { } heading)
      {
        _list.AddChild(new Label { Name = "Heading", Text = _shell.Text(heading), ThemeTypeVariation = Variations.TextCaption, MouseFilter = MouseFilterEnum.Ignore });
      }
      shown = row.Group;
      var view = new RowView(this, row, _rows.Count);
      _rows.Add(view);
      _list.AddChild(view);
    }

    _scroll.Visible = _rows.Count > 0;
    _empty.Visible = _results.Empty != null;
    _emptyTitle.Text = _results.Empty is { } empty ? _shell.Text(empty) : "";
    _emptyHint.Text = _results.EmptyHint is { } hint ? _shell.Text(hint) : "";
    _emptyHint.Visible = _results.EmptyHint != null;

    Select(0);
    Fit();
  }

  private static Msg? Heading(PaletteGroup group)
  {
    return group switch
    {
      PaletteGroup.Recent => L.Palette.Recent,
      PaletteGroup.Common => L.Palette.Common,
      _ => null,
    };
  }

  private void Select(int index)
  {
    _selected = index;
    Restyle();
    if (_rows.Count > 0)
    {
      _scroll.EnsureControlVisible(_rows[_selected]);
    }
  }

  private void Restyle()
  {
    for (int i = 0; i < _rows.Count; i++)
    {
      _rows[i].Highlight(i == _selected);
    }
    // With no rows the field's description is empty rather than naming a stale row.
    _field.AccessibilityDescription = _rows.Count > 0 ? _rows[_selected].Spoken : "";
  }

  /// <summary>Width, position and the list height. The rows scroll rather than the popup growing past the overlay layer.</summary>
  private void Fit()
  {
    if (_overlay == null || !IsInsideTree())
    {
      return;
    }

    LogicalRect area = _overlay.Bounds;
    // Narrow overlays keep a margin on each side: a width of 500 gives 468, and nothing wider than
    // 640 is used.
    float width = (float)System.Math.Min(Width, area.Width - 2 * Margin);
    // Placed near the top, it reads as a search box, not as something pasted over the workspace.
    float top = (float)(area.Y + System.Math.Max(Margin, area.Height * 0.12));
    float room = (float)(area.Y + area.Height - Margin) - top;
    _scroll.CustomMinimumSize = Vector2.Zero;
    // With the scroll area at zero the popup's minimum is its chrome; the list's minimum includes every row.
    float chrome = GetCombinedMinimumSize().Y;
    float rows = _list.GetCombinedMinimumSize().Y;
    // A short list keeps its natural height. A long one gets what remains below the top, so with
    // 600 of room and 120 of chrome the list scrolls inside 480. Zero rows leaves the scroll area
    // at zero.
    _scroll.CustomMinimumSize = new Vector2(0, _rows.Count == 0 ? 0 : System.Math.Max(0, System.Math.Min(rows, room - chrome)));
    Position = new Vector2((float)area.X + ((float)area.Width - width) / 2f, top);
    // The height is set to zero first so a shorter result list can shrink the popup; Godot raises
    // a size to the combined minimum but never lowers it.
    Size = new Vector2(width, 0);
    Size = new Vector2(width, GetCombinedMinimumSize().Y);
  }

  private void OnFieldInput(InputEvent input)
  {
    // Releases are ignored. Echo presses from a held key still count, so holding Down keeps
    // moving.
    if (input is not InputEventKey key || !key.Pressed)
    {
      return;
    }

    bool handled = true;
    switch (key.Keycode)
    {
      case Key.Down: Move(1); break;
      case Key.Up: Move(-1); break;
      // Page Down stops at the last row. From row 3 of 6 it lands on row 5. With no rows it
      // selects 0, and Selected still reports -1.
      case Key.Pagedown: Select(System.Math.Min(_selected + PageRows, System.Math.Max(0, _rows.Count - 1))); break;
      // Page Up stops at the first row: from row 5 it lands on 0.
      case Key.Pageup: Select(System.Math.Max(_selected - PageRows, 0)); break;
      case Key.Enter or Key.KpEnter:
        // The command modifier is Meta on macOS and Ctrl elsewhere.
        Choose(OpeningOf(key.ShiftPressed, ShellInput.IsMac ? key.MetaPressed : key.CtrlPressed));
        break;
      default:
        handled = false;
        break;
    }
    if (handled)
    {
      // Accepting stops the navigation keys from reaching the field's own caret handling. Other
      // keys stay unhandled so typing still edits the query.
      _field.AcceptEvent();
    }
  }

  /// <summary>The command modifier opens a new window; Shift opens a split.</summary>
  private static PaletteOpening OpeningOf(bool shift, bool command)
  {
    // The command modifier wins when Shift is held as well.
    if (command)
    {
      return PaletteOpening.NewWindow;
    }
    return shift ? PaletteOpening.NewTab : PaletteOpening.Here;
  }

  private void Pressed(RowView view, InputEventMouseButton button)
  {
    // A middle click always opens a new window, whatever modifiers are held.
    if (button.ButtonIndex == MouseButton.Middle)
    {
      Choose(view.Row, PaletteOpening.NewWindow);
      return;
    }
    if (button.ButtonIndex == MouseButton.Left)
    {
      Choose(view.Row, OpeningOf(button.ShiftPressed, ShellInput.IsMac ? button.MetaPressed : button.CtrlPressed));
    }
  }

  // One row. A Control rather than a Button, so the highlight cannot echo a second inner cursor.

  private sealed partial class RowView : PanelContainer
  {
    public PaletteRow Row { get; }
    public MarkedText Title { get; }
    /// <summary>The spoken line: title, separator, context.</summary>
    public string Spoken { get; }

    private readonly PalettePopup _owner;
    private readonly int _index;

    public RowView(PalettePopup owner, PaletteRow row, int index)
    {
      _owner = owner;
      _index = index;
      Row = row;
      MouseFilter = MouseFilterEnum.Stop;
      PaletteEntry entry = row.Entry;
      MouseDefaultCursorShape = entry.Enabled ? CursorShape.PointingHand : CursorShape.Forbidden;

      var line = new HBoxContainer { Name = "Line", ThemeTypeVariation = Variations.GapSm, MouseFilter = MouseFilterEnum.Ignore };

      var icon = new TextureRect
      {
        Name = "Icon",
        Texture = Icons.Get(GlyphOf(entry), IconSize),
        StretchMode = TextureRect.StretchModeEnum.KeepCentered,
        CustomMinimumSize = new Vector2(IconSize, IconSize),
        SelfModulate = entry.Enabled ? GamePalette.TextSecondary : GamePalette.TextMuted,
        MouseFilter = MouseFilterEnum.Ignore,
      };
      line.AddChild(icon);

      // The label's own attributes carry the highlight. A rich-text tag supplied by matching data would be markup, not text.
      Title = new MarkedText(row.Title, row.Highlights, muted: !entry.Enabled) { Name = "Title", SizeFlagsHorizontal = SizeFlags.ExpandFill };
      line.AddChild(Title);

      if (entry.Detail is { } detail)
      {
        line.AddChild(Small("Detail", detail, Variations.TextMono));
      }

      // An unavailable reason replaces the context, both on screen and in the spoken line.
      if ((entry.Unavailable ?? entry.Context) is { } qualifier)
      {
        line.AddChild(Small("Context", owner._shell.Text(qualifier), Variations.TextHint));
      }

      if (entry.Shortcut is { } shortcut)
      {
        string keys = owner._shell.Shortcuts.Label(shortcut, ShortcutScope.Window);
        // A shortcut whose label comes back empty shows no key cap.
        if (!string.IsNullOrEmpty(keys))
        {
          line.AddChild(new KitKbd(() => UiText.Verbatim(keys)) { Name = "Shortcut" });
        }
      }

      AddChild(line);

      // A disabled row's reason is part of its accessible name and its tooltip.
      if (entry.Unavailable is { } reason)
      {
        KitTooltip.Set(this, () => (UiText)reason);
      }

      string suffix = (entry.Unavailable ?? entry.Context) is { } context ? owner._shell.Text(context) : "";
      Spoken = suffix.Length > 0 ? owner._shell.Text(L.Palette.Spoken(row.Title, suffix)) : row.Title;
      this.AccessibilityName = Spoken;
    }

    /// <summary>A flat section: no fill, the same margins as KitPanelSurface, one focus outline for whichever row holds it.</summary>
    public void Highlight(bool on)
    {
      AddThemeStyleboxOverride(ThemeItems.Panel, GetThemeStylebox(on ? ThemeItems.Focus : ThemeItems.Normal, Variations.MenuItem));
    }


    public override void _GuiInput(InputEvent @event)
    {
      // Select runs only when the row changes, so ordinary pointer motion does not restyle every
      // row.
      if (@event is InputEventMouseMotion)
      {
        // The row under the pointer becomes the selection.
        if (_owner._selected != _index)
        {
          _owner.Select(_index);
        }
        return;
      }

      // Rows act on release, not on press.
      if (@event is not InputEventMouseButton { Pressed: false } button)
      {
        return;
      }
      if (button.ButtonIndex != MouseButton.Left && button.ButtonIndex != MouseButton.Middle)
      {
        return;
      }

      AcceptEvent();
      _owner.Pressed(this, button);
    }

    /// <summary>A secondary label that ignores the pointer.</summary>
    private static Label Small(string name, string text, StringName variation)
    {
      return new Label
      {
        Name = name,
        Text = text,
        ThemeTypeVariation = variation,
        VerticalAlignment = VerticalAlignment.Center,
        MouseFilter = MouseFilterEnum.Ignore,
      };
    }

    private static Icon GlyphOf(PaletteEntry entry)
    {
      return entry.Icon is { } icon
          ? Icons.For(icon)
          : entry.Kind switch
          {
            PaletteKind.Layout => Icon.Layout,
            PaletteKind.Address => Icon.Unavailable,
            PaletteKind.Link => Icon.External,
            _ => Icon.ChevronRight,
          };
    }
  }

  /// <summary>Text whose marked characters are drawn heavier and in the accent colour. Shown only; never persisted.</summary>
  public sealed partial class MarkedText : Control
  {
    public MarkedText() : this("", [], false) { }

    /// <param name="text">Displayed text. Changing it later is not supported; build a new control.</param>
    public MarkedText(string text, IReadOnlyList<int> marks, bool muted)
    {
      _text = text;
      // Duplicate indexes collapse. Indexes beyond the text length are never drawn.
      HashSet<int> set = [];
      foreach (int index in marks)
      {
        set.Add(index);
      }
      _marks = set;
      _muted = muted;
      ClipContents = true;
      MouseFilter = MouseFilterEnum.Ignore;
    }

    private readonly string _text;
    private readonly HashSet<int> _marks;
    private readonly bool _muted;

    public string Text { get { return _text; } }
    public IReadOnlyCollection<int> Marks { get { return _marks; } }


    public override Vector2 _GetMinimumSize()
    {
      Font regular = GetThemeFont(ThemeItems.Font, Variations.MenuItem);
      int size = GetThemeFontSize(ThemeItems.FontSize, Variations.MenuItem);
      // The minimum width is zero, so the title can shrink beside the other labels; ClipContents
      // cuts what does not fit.
      return new Vector2(0, regular.GetHeight(size));
    }

    public override void _Notification(int what)
    {
      if (what == NotificationThemeChanged)
      {
        // Font and size come from the theme, so a theme change has to re-measure and redraw.
        UpdateMinimumSize();
        QueueRedraw();
      }
    }

    public override void _Draw()
    {
      Font regular = GetThemeFont(ThemeItems.Font, Variations.MenuItem);
      Font strong = AppHost.Of(this).Fonts.Sans(600, false);
      int size = GetThemeFontSize(ThemeItems.FontSize, Variations.MenuItem);
      // Muted rows draw in the disabled colour.
      Color ink = _muted ? GetThemeColor(ThemeItems.FontDisabledColor, Variations.MenuItem)
          : GetThemeColor(ThemeItems.FontColor, Variations.MenuItem);
      Color accent = GetThemeColor(ThemeKeys.Accent, ThemeKeys.Palette);

      // Centers the line vertically, then moves down to the baseline. A 24 high control, an 18
      // high font and an ascent of 14 give 3 + 14 = 17.
      float ascent = (Size.Y - regular.GetHeight(size)) / 2f + regular.GetAscent(size);
      float x = 0f;
      int index = 0;
      // Runs of marked and unmarked characters, drawn left to right until the width runs out.
      while (index < _text.Length && x < Size.X)
      {
        bool matched = _marks.Contains(index);
        int end = index + 1;
        while (end < _text.Length && _marks.Contains(end) == matched)
        {
          end++;
        }
        string slice = _text.Substring(index, end - index);
        // Marks on a muted row are not emphasised.
        Font font = matched && !_muted ? strong : regular;
        DrawString(font, new Vector2(x, ascent), slice, HorizontalAlignment.Left, -1, size,
            matched && !_muted ? accent : ink);
        // The advance uses the font the slice was drawn with, because the heavier face is wider.
        x += font.GetStringSize(slice, HorizontalAlignment.Left, -1, size).X;
        index = end;
      }
    }
  }
}
