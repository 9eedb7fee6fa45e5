using System;
using AlteTor.App.Kit;
using AlteTor.App.Shell;
using AlteTor.Game.Input;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using Godot;

namespace AlteTor.Game.Kit;

/// <summary>
/// The single-line edit box (rule 3S.18). It is the Godot <see cref="LineEdit"/>, and every edit
/// feeds its undo history. Clicking off it keeps its text. Nothing about a put-on name waits
/// here: <see cref="Value"/> is what is in it now, and the rule is the form's (rules 3S.18,
/// 3S.28). Ctrl+V runs through <see cref="TextEntry.Pasted"/> (rule 3S.27).
/// </summary>
public partial class KitTextInput : LineEdit, IKitField
{
    private Func<UiText>? _placeholder;
    private bool _invalid;
    private bool _hovered;
    private bool _off;
    private bool _styling;
    private KitMenu? _menu;

    /// <summary>
    /// One user action just landed in the text (rule 3S.18: the save progress covers the text
    /// box's debounced three seconds,
    /// rule 3S.20). An empty paste and an edit the box turned away (the length limit, a refused
    /// character) change nothing, so they raise nothing.
    /// </summary>
    public event Action? Changed;

    /// <summary>
    /// Enter, handed to the form that keeps the surface (rule 3S.36). In a single-line box Enter
    /// is not a line break: it is the viewer asking for what they typed, and nothing else on the
    /// surface hears it. <see cref="LineEdit.KeepEditingOnTextSubmit"/> keeps Godot's own
    /// release-focus behavior out of it; making the form happen stays the form's choice.
    /// </summary>
    public event Action? Submitted;

    /// <summary>
    /// The viewer left the box: focus went elsewhere, behind a menu or a pressed button, and the
    /// text is still there (rule 3S.36: a form submits when interaction ends, without Enter). A
    /// caption's edit submits its one fixed field from here. <b>Not</b> the type-in settle
    /// (rule 3S.38): leaving writes what is typed right now.
    /// </summary>
    public event Action? Left;

    public KitTextInput(Func<UiText>? placeholder = null)
    {
        _placeholder = placeholder;
        // With the native context menu off, a right click reaches _GuiInput, which opens this
        // control's own edit menu.
        ContextMenuEnabled = false;
        EmojiMenuEnabled = false;
        MiddleMousePasteEnabled = false;
        // The native fade sits outside the rig, so it has no reduced motion setting of its own
        // (rule 3S.9): `_Notification` keeps it in step with the viewer who asked for still
        // movement.
        CaretBlink = true;
        KeepEditingOnTextSubmit = true;
        FocusMode = FocusModeEnum.All;
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        MouseDefaultCursorShape = CursorShape.Ibeam;
        MouseEntered += () => Hovered(true);
        MouseExited += () => Hovered(false);
        FocusEntered += Restyle;
        // Restyle runs before Left so handlers already see the unfocused face.
        FocusExited += () =>
        {
            Restyle();
            Left?.Invoke();
        };
        TextChanged += _ => Changed?.Invoke();
        TextSubmitted += _ => Submitted?.Invoke();
        KitBindings.BindLocale(this, Refresh);
    }

    public KitTextInput() : this(null)
    {
    }

    /// <summary>Whatever hint the host keeps (rule 3S.33).</summary>
    public Func<UiText>? Placeholder
    {
        get => _placeholder;
        set
        {
            _placeholder = value;
            // AppHost.Of is asked only inside the tree. Outside it, the new placeholder is only
            // stored.
            if (IsInsideTree())
            {
                Refresh(AppHost.Of(this).Localizer);
            }
        }
    }

    /// <summary>
    /// Explains the value in hand (rule 3S.43): the runtime store does not take it. The border
    /// and the error icon.
    /// </summary>
    public bool Invalid
    {
        get => _invalid;
        set
        {
            _invalid = value;
            // The empty name clears the variation back to the plain LineEdit type. It must be set
            // before Restyle, which reads the hover stylebox for the current variation.
            ThemeTypeVariation = value ? Variations.InputError : (StringName)"";
            RightIcon = value ? Icons.Get(Icon.Error, 16) : null;
            Restyle();
        }
    }

    /// <summary>Not editable and skipped past (rule 3S.30): the viewer cannot move the value.</summary>
    public bool Off
    {
        get => _off;
        set
        {
            _off = value;
            Editable = !value;
            // Setting Off back to false always restores FocusMode.All, even if a host changed it.
            FocusMode = value ? FocusModeEnum.None : FocusModeEnum.All;
            MouseDefaultCursorShape = value ? CursorShape.Forbidden : CursorShape.Ibeam;
            Restyle();
        }
    }

    /// <summary>Why it is off (rules 3S.30, 3S.37).</summary>
    public Func<UiText>? DisabledReason
    {
        get => _disabledReason;
        set
        {
            _disabledReason = value;
            // The reason reads _off through a lambda, so later Off changes show without setting
            // the reason again.
            KitTooltip.SetDisabledReason(this, () => _off, value);
        }
    }

    /// <summary>The open menu (rule 3S.17), or <c>null</c>.</summary>
    public KitMenu? Menu => _menu is not null && _menu.IsOpen ? _menu : null;

    public Control FocusTarget
    {
        get
        {
            return this;
        }
    }

    public string Value
    {
        get
        {
            return Text;
        }
    }

    // An owned hint would double up (rule 3S.33): the form's reason stands.
    public Func<UiText>? OwnHint => null;
    private Func<UiText>? _disabledReason;

    public Msg? OwnError()
    {
        return null;
    }

    public void ShowInvalid(bool invalid)
    {
        Invalid = invalid;
    }

    void IKitField.Describe(string label, string description)
    {
        this.AccessibilityName = label;
        this.AccessibilityDescription = description;
    }

    /// <summary>
    /// Ctrl+V and the menu's Paste (rule 3S.27): the clipboard's text, limits and single-line
    /// rule applied, pasted as one user action. Only ever user-initiated.
    /// </summary>
    public void Paste()
    {
        // This covers Ctrl+V and the menu entry on a read-only or Off box.
        if (!Editable)
        {
            return;
        }
        // Paste runs through TextEntry.Pasted, so the native context menu's Paste and middle-click
        // paste would skip the cleaning. With both off, this control owns every paste.
        string raw = DisplayServer.ClipboardGet();
        string uiText = TextEntry.Pasted(raw);
        // When the cleaned text equals the clipboard, the native paste can run as it is. An empty
        // result pastes nothing.
        if (uiText == raw || uiText.Length == 0)
        {
            if (uiText.Length > 0)
            {
                MenuOption(2); // paste as-is
            }
            return;
        }
        // Measure before the native paste, because that paste replaces the selection. Example:
        // Text "abcd" with columns 1..3 selected gives from = 1 and stayed = 4 - 2 = 2.
        int from = HasSelection() ? GetSelectionFromColumn() : CaretColumn;
        int stayed = Text.Length - (HasSelection() ? GetSelectionToColumn() - from : 0);
        // The native paste inserts the raw text with the box's own limits. The characters that
        // landed are then swapped for the cleaned text. If the raw paste added 5 characters,
        // pasted = 7 - 2 = 5, and columns 1..6 are deleted before the cleaned text goes in at 1.
        MenuOption(2);
        int pasted = Text.Length - stayed;
        // Zero means the box turned the raw text away, for example at the length limit, so nothing
        // cleaned goes in either.
        if (pasted > 0)
        {
            DeleteText(from, from + pasted);
            CaretColumn = from;
            InsertTextAtCaret(uiText);
        }
    }

    /// <summary>The edit menu (rule 3S.17): Undo, Redo / Cut, Copy, Paste / Select all.</summary>
    public KitMenu OpenMenu(Vector2 at)
    {
        // Only one edit menu is open at a time.
        _menu?.Close();
        // Focus first so the entries act on this box's caret and selection. An Off box (FocusMode
        // None) is not focused.
        if (!HasFocus() && FocusMode != FocusModeEnum.None)
        {
            GrabFocus();
        }
        _menu = KitMenu.OpenAt(this, MenuEntries(), at);
        return _menu;
    }

    public override void _GuiInput(InputEvent @event)
    {
        // The native context menu is off (ContextMenuEnabled = false above), so a right click is
        // this control's, like Ctrl+V (rule 3S.17).
        switch (@event)
        {
            case InputEventMouseButton { ButtonIndex: MouseButton.Right } button:
                // The menu opens on release, but the press is accepted too so nothing else handles
                // it.
                if (!button.Pressed)
                {
                    OpenMenu(GetGlobalTransform() * button.Position);
                }
                AcceptEvent();
                break;
            // exactMatch keeps chords with extra modifiers from counting as paste.
            case InputEventKey key when key.Pressed && key.IsAction(UiActions.Paste, exactMatch: true):
                Paste();
                AcceptEvent();
                break;
            case InputEventKey key when key.Pressed && key.IsAction(UiActions.Menu, exactMatch: true):
                var rect = GetGlobalRect();
                // A keyboard-opened menu drops just under the box, 8 px in from its left edge.
                OpenMenu(new Vector2(rect.Position.X + 8f, rect.End.Y));
                AcceptEvent();
                break;
        }
    }

    public override void _Notification(int what)
    {
        // A theme change holds the size again (rule 3S.34), and the fade's reduced-motion
        // setting is set with it.
        if (what == NotificationThemeChanged)
        {
            // KitMotion.Reduced is read only inside the tree. Before that, the constructor's blink
            // stays.
            if (IsInsideTree())
            {
                CaretBlink = !KitMotion.Reduced(this);
            }
            KitHeight.Hold(this);
            Restyle();
        }
    }

    /// <summary>The edit menu's entries (rule 3S.17), shortcuts and reasons computed when asked.</summary>
    private MenuEntry[] MenuEntries()
    {
        bool mac = ShellInput.IsMac;
        // Reasons are lambdas, so each reflects the box at the moment the menu asks. Copy works on
        // a read-only box, a Secret box refuses cut and copy, and Select all is never disabled.
        return
        [
            new()
            {
                Label = () => L.Kit.Edit.Undo,
                Shortcut = new KeyChord("Z", Command: true),
                DisabledReason = () =>
                    NotEditable()
                    ?? (!HasUndo() ? (UiText?)L.Kit.Edit.NothingToUndo : null),
                Run = () => MenuOption(5) // UNDO
            },
            new()
            {
                Label = () => L.Kit.Edit.Redo,
                Shortcut = mac ? new KeyChord("Z", Command: true, Shift: true) : new KeyChord("Y", Command: true),
                DisabledReason = () =>
                    NotEditable()
                    ?? (!HasRedo() ? (UiText?)L.Kit.Edit.NothingToRedo : null),
                Run = () => MenuOption(6) // REDO
            },
            MenuEntry.Separator,
            new()
            {
                Label = () => L.Kit.Edit.Cut,
                Shortcut = new KeyChord("X", Command: true),
                DisabledReason = () =>
                    NotEditable()
                    ?? (Secret ? (UiText?)L.Kit.Edit.Secret : NeedsSelection()),
                Run = () => MenuOption(0) // CUT
            },
            new()
            {
                Label = () => L.Kit.Edit.Copy,
                Shortcut = new KeyChord("C", Command: true),
                DisabledReason = () => Secret ? (UiText?)L.Kit.Edit.Secret : NeedsSelection(),
                Run = () => MenuOption(1) // COPY
            },
            new()
            {
                Label = () => L.Kit.Edit.Paste,
                Shortcut = new KeyChord("V", Command: true),
                DisabledReason = () =>
                    NotEditable()
                    ?? (!DisplayServer.ClipboardHas() ? (UiText?)L.Kit.Edit.EmptyClipboard : null),
                Run = Paste
            },
            MenuEntry.Separator,
            new()
            {
                Label = () => L.Kit.Edit.SelectAll,
                Shortcut = new KeyChord("A", Command: true),
                Run = SelectAll
            }
        ];
    }

    private void Refresh(Localizer localizer)
    {
        // A null placeholder shows no hint text.
        PlaceholderText = _placeholder?.Invoke().Resolve(localizer) ?? "";
    }

    private void Hovered(bool hovered)
    {
        _hovered = hovered;
        Restyle();
    }

    /// <summary>Why an edit cannot run: the box is read-only.</summary>
    private UiText? NotEditable()
    {
        if (!Editable)
        {
            return (UiText)L.Kit.Edit.ReadOnly;
        }
        return null;
    }

    /// <summary>Why cutting or copying cannot run: nothing is selected.</summary>
    private UiText? NeedsSelection()
    {
        if (!HasSelection())
        {
            return (UiText)L.Kit.Edit.NoSelection;
        }
        return null;
    }

    /// <summary>
    /// The hovered face over an editable box that is not holding the focus (rules 3S.31, 3S.32).
    /// A focused box keeps its focused border under a parked cursor (rule 3S.31).
    /// </summary>
    private void Restyle()
    {
        // Changing the stylebox override raises a theme-changed notification, which calls Restyle
        // again. _styling stops that loop.
        if (_styling || !IsInsideTree())
        {
            return;
        }
        _styling = true;
        try
        {
            // Read-only boxes never take the hover face, and a focused box keeps its focus border.
            if (_hovered && Editable && !HasFocus())
            {
                AddThemeStyleboxOverride(ThemeItems.Normal,
                    GetThemeStylebox(ThemeItems.Hover));
            }
            else
            {
                RemoveThemeStyleboxOverride(ThemeItems.Normal);
            }
        }
        finally
        {
            _styling = false;
        }
    }
}
