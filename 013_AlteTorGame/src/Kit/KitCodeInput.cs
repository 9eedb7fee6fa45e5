using AlteTor.App.Kit;
using AlteTor.Game.Input;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using Godot;
using System;
using System.Collections.Generic;

namespace AlteTor.Game.Kit;

/// <summary>
/// The sign-in-code field - one box per digit - that owns pasting and
/// move-through-the-code, <see cref="CodeEntry"/>'s one rule for both
/// surfaces rather than each screen's own.
/// </summary>
public partial class KitCodeInput : HBoxContainer, IKitField
{
    private readonly CodeEntry _entry;
    private readonly LineEdit[] _boxes;
    /// <summary>
    /// _writing is set while this class moves focus itself, so the focus handlers below skip it.
    /// Otherwise Focus(index) would reset the entry's cursor, or Left would fire mid-update.
    /// </summary>
    private bool _invalid, _writing, _off;
    private Func<UiText>? _disabledReason;

    public KitCodeInput(int length)
    {
        _entry = new CodeEntry(length);
        _boxes = new LineEdit[length];
        Name = "CodeInput";
        ThemeTypeVariation = Variations.GapSm;
        for (int i = 0; i < length; i++)
        {
            // A C# for loop shares one i across all its iterations. Without this copy, every
            // handler would see the final value (length), not its own box.
            var index = i;
            var box = new LineEdit
            {
                Name = $"Digit{i + 1}",
                ThemeTypeVariation = Variations.CodeBox,
                Alignment = HorizontalAlignment.Center,
                ContextMenuEnabled = false,
                EmojiMenuEnabled = false,
                MiddleMousePasteEnabled = false,
                CaretBlink = true,
                VirtualKeyboardType = LineEdit.VirtualKeyboardTypeEnum.Number,
            };
            // LineEdit types what isn't a known action - a letter, a
            // punctuation - straight into its text; only a digit belongs
            // here, so the rest is consumed before it gets there.
            box.GuiInput += input => Typed(index, input);
            // Focussing a box picks its digit up for editing, so a typed
            // digit always goes in at this box - and leaving the group drops
            // the pick-up, so a cursor back into it doesn't still type here.
            box.FocusEntered += () =>
            {
                if (!_writing)
                {
                    _entry.Focus(index);
                    foreach (var other in _boxes)
                        other.Deselect();
                    // Everything selected, so a digit typed lands on all of
                    // it (below) - the one way to replace a wrong code
                    // wholesale rather than one careful digit at a time.
                    box.SelectAll();
                }
            };
            box.FocusExited += () =>
            {
                // Left fires only when no box holds focus at this moment, so a move between two of
                // the boxes doesn't count as leaving.
                if (!_writing && !HasFocusInside())
                    Left?.Invoke();
            };
            _boxes[i] = box;
            AddChild(box);
        }
        this.BindLocale(localizer =>
        {
            for (var i = 0; i < _boxes.Length; i++)
            {
                var n = localizer.Language.Numbers;
                // For the second of six boxes this is Digit(2, 6), with both numbers written in
                // the current language's numerals.
                _boxes[i].AccessibilityName =
                    localizer.Text(L.Kit.Code.Digit(n.Decimal(i + 1), n.Decimal(_boxes.Length)));
            }
        });
    }

    /// <summary>A six-box code.</summary>
    public KitCodeInput() : this(6) { }

    public event Action? Changed;
    public event Action? Left;

    /// <summary>Return in the field - the form submitted from here instead of
    /// focus walking away first, so a short code still says why it isn't
    /// valid.</summary>
    public event Action? Submitted;
    public event Action<string>? Completed;

    /// <summary>The boxes, in order - for tests and for one caller that needs
    /// a particular box: <see cref="FocusTarget"/> names the one focus
    /// belongs in, which is chosen rather than simply the first.</summary>
    public IReadOnlyList<LineEdit> Boxes => _boxes;

    public string Code => _entry.Code;

    // Where focus belongs, following the code's own cursor - a code half-typed
    // then left and returned to picks up where it stopped rather than
    // back at its first digit.
    public Control FocusTarget => _boxes[Math.Min(_entry.Cursor, _boxes.Length - 1)];
    public string Value => _entry.Code;

    public bool Off
    {
        get => _off;
        set
        {
            _off = value;
            foreach (var box in _boxes)
            {
                box.Editable = !value;
                // Editable alone would still let Tab and clicks focus a box; None takes the boxes
                // out of focus order altogether.
                box.FocusMode = value ? FocusModeEnum.None : FocusModeEnum.All;
                box.MouseDefaultCursorShape = value
                    ? CursorShape.Forbidden : CursorShape.Ibeam;
            }
        }
    }

    /// <summary>Why this is off, after the word <i>Disabled:</i> - the
    /// tooltip plus the spoken description, so a person who can't see why
    /// the field won't take a digit still learns why.</summary>
    public Func<UiText>? DisabledReason
    {
        get => _disabledReason;
        set
        {
            // Each tooltip reads _off live, so toggling Off later needs no second call here.
            _disabledReason = value;
            foreach (var box in _boxes)
                KitTooltip.SetDisabledReason(box, () => _off, value);
        }
    }

    /// <inheritdoc/>
    void IKitField.Describe(string label, string? description)
    {
        this.AccessibilityName = label;
        this.AccessibilityDescription = description;
        foreach (var box in _boxes)
            box.AccessibilityDescription = description;
    }

    public Func<UiText>? OwnHint => null;
    public Msg? OwnError() => null;
    public void ShowInvalid(bool invalid)
    {
        // Remembered because Write resets each box and applies this again.
        _invalid = invalid;
        foreach (var box in _boxes)
            box.ThemeTypeVariation = invalid ? Variations.CodeBoxError : Variations.CodeBox;
    }

    public void Clear()
    {
        _entry.Clear();
        Write();
    }

    /// <summary>
    /// Gives this focus with the whole code selected - so a digit typed next
    /// replaces all of it, as backing out of a tampered value otherwise
    /// meant deleting it one careful digit at a time.
    /// </summary>
    public void SelectAll()
    {
        // _writing keeps the FocusEntered handler from calling Focus(0), which would undo the
        // whole-code selection just made.
        _entry.SelectAll();
        _writing = true;
        try
        {
            _boxes[0].GrabFocus();
            foreach (var box in _boxes)
                box.SelectAll();
        }
        finally { _writing = false; }
    }

    public override void _Notification(int what)
    {
        // Theme constants only resolve inside the tree. Size and blink are set here rather than
        // once, so a theme or reduced-motion change reaches every box.
        if (what is not (int)NotificationThemeChanged || !IsInsideTree()) return;
        var size = new Vector2(
            GetThemeConstant(ThemeKeys.CodeBoxWidth, ThemeKeys.Kit),
            GetThemeConstant(ThemeKeys.CodeBoxHeight, ThemeKeys.Kit));
        var blink = !KitMotion.Reduced(this);
        foreach (var box in _boxes)
        {
            box.CustomMinimumSize = size;
            box.CaretBlink = blink;
        }
    }

    private bool HasFocusInside() => Array.Exists(_boxes, box => box.HasFocus());

    // A key or a click on one box - the move-along logic lives in CodeEntry.
    private void Typed(int index, InputEvent input)
    {
        // A click only moves the entry's cursor. It isn't accepted, so the box still takes focus
        // from it as usual.
        if (input is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left })
        {
            _entry.Focus(index);
            return;
        }
        // Releases and other events go on to the box untouched.
        if (input is not InputEventKey { Pressed: true } key) return;
        var before = _entry.Code;
        var handled = true;
        // Exact matches only: with a modifier held, the key isn't taken as that action.
        if (key.IsAction(UiActions.Paste, true))
            _entry.Paste(DisplayServer.ClipboardGet());
        else if (key.IsAction(UiActions.TextBackspace, true))
            _entry.Backspace();
        else if (key.IsAction(UiActions.TextDelete, true))
            _entry.Delete();
        else if (key.IsAction(UiActions.Left, true) || key.IsAction(UiActions.CaretLeft, true))
            _entry.Move(-1);
        else if (key.IsAction(UiActions.Right, true) || key.IsAction(UiActions.CaretRight, true))
            _entry.Move(1);
        else if (key.IsAction(UiActions.LineStart, true))
            _entry.Home();
        else if (key.IsAction(UiActions.LineEnd, true))
            _entry.End();
        else if (key.IsAction(UiActions.TextSubmit, true))
        {
            // Submitting changes nothing, so Write and Changed are skipped.
            _boxes[index].AcceptEvent();
            Submitted?.Invoke();
            return;
        }
        // Any other printable character - a key held with Ctrl, Meta or Alt
        // is left to the box's own handling.
        else if (key.Unicode > 32
            && !key.CtrlPressed && !key.MetaPressed && !key.AltPressed)
            _entry.Type((char)key.Unicode);
        else handled = false;
        // Unhandled keys, such as Tab, stay with the box and its focus navigation.
        if (!handled) return;
        // Accepted so the LineEdit doesn't also insert or move its own caret.
        _boxes[index].AcceptEvent();
        Write();
        if (_entry.Code != before)
        {
            Changed?.Invoke();
            // Completed fires only on a change that finishes the code, so retyping the same last
            // digit doesn't send it again.
            if (_entry.Complete) Completed?.Invoke(_entry.Code);
        }
    }

    // Writing back what the code holds, leaving the caret in view - a box's
    // own text and its own caret position, recomputed together from one
    // place, so neither can drift from the other.
    private void Write()
    {
        _writing = true;
        try
        {
            for (var i = 0; i < _boxes.Length; i++)
                _boxes[i].Text = _entry.Boxes[i] is char digit ? digit.ToString() : "";
            var box = _boxes[_entry.Cursor];
            // Focus is only pulled along when a box already has it; Clear from outside never takes
            // focus.
            if (HasFocusInside())
            {
                box.GrabFocus();
                box.CaretColumn = box.Text.Length;
            }
        }
        finally { _writing = false; }
        // Set again what an error still means.
        ShowInvalid(_invalid);
    }
}
