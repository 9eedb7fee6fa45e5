/*
 * Builds a password field from a text input and a reveal button in one row, with a caps-lock
 * warning row below it that starts hidden. The inner field's change, leave and submit events are
 * raised again unchanged, and disabling and describing the control are passed on to its parts. Key
 * presses feed a caps-lock guess, and the warning is recomputed on each key press and on each
 * focus change.
 */
using AlteTor.App.Kit;
using AlteTor.App.Theming;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using Godot;

namespace AlteTor.Game.Kit;

/// A password field whose text is hidden unless revealed on demand. A caps-lock warning shows
/// while the field has focus.
public partial class KitPasswordInput : VBoxContainer, IKitField
{
    public event Action? Changed;
    public event Action? Left;
    public event Action? Submitted;

    private readonly KitTextInput _field;
    private readonly KitButton _reveal;
    private readonly HBoxContainer _caps;
    private readonly CapsLockGuess _capsLock = new();

    public KitPasswordInput()
    {
        Name = "PasswordInput";
        ThemeTypeVariation = Variations.GapXs;
        _field = new KitTextInput { Secret = true, Name = "Field" };
        _reveal = new KitButton(ButtonKind.Icon, () => _field.Secret ? L.Kit.Password.Show : L.Kit.Password.Hide,
            Icon.Eye) { Name = "Reveal" };
        // Passing the current Secret flag flips the state: a hidden password (Secret true) becomes
        // shown, and a shown one becomes hidden.
        _reveal.Pressed += () => Reveal(_field.Secret);

        HBoxContainer row = new() { ThemeTypeVariation = Variations.GapXs };
        row.AddChild(_field);
        row.AddChild(_reveal);
        AddChild(row);

        _caps = new HBoxContainer { ThemeTypeVariation = Variations.GapXs, Name = "CapsLock", Visible = false };
        _caps.AddChild(new KitIcon(Icon.CapsLock, 16, ThemeKeys.Warning));
        Label warning = KitText.Make(TextStyle.Caption, () => L.Kit.Password.CapsLock);
        warning.ThemeTypeVariation = Variations.TextWarning;
        _caps.AddChild(warning);
        AddChild(_caps);

        // Typed, FocusEntered and FocusExited all end in ShowCapsLock, so the warning can appear
        // when the field gains focus and disappears when it loses focus.
        _field.GuiInput += Typed;
        _field.FocusEntered += ShowCapsLock;
        _field.FocusExited += ShowCapsLock;
        _field.Changed += () => Changed?.Invoke();
        _field.Left += () => Left?.Invoke();
        _field.Submitted += () => Submitted?.Invoke();
        // A revealed password is hidden again once the field is hidden or leaves the tree.
        VisibilityChanged += () => { if (!IsVisibleInTree()) Reveal(false); };
        // Leaving the tree also hides the password, whatever its visibility was.
        TreeExiting += () => Reveal(false);
    }

    public KitTextInput Field => _field;
    public KitButton RevealButton => _reveal;
    public bool Revealed => !_field.Secret;
    public bool CapsLockWarning => _caps.Visible;

    public string Text
    {
        get => _field.Text;
        set => _field.Text = value;
    }

    public Control FocusTarget => _field;
    public string Value => _field.Text;

    public bool Off
    {
        get => _field.Off;
        // The field and the reveal button always get the same Off value.
        set { _field.Off = value; _reveal.Off = value; }
    }

    public Func<UiText>? DisabledReason
    {
        get => _field.DisabledReason;
        set { _field.DisabledReason = value; _reveal.DisabledReason = value; }
    }

    public Func<UiText>? OwnHint => null;

    public Msg? OwnError() => null;

    public void ShowInvalid(bool invalid) => _field.Invalid = invalid;
    /// <summary>
    /// The label and description go to the inner text input, which is also the FocusTarget.
    /// </summary>
    void IKitField.Describe(string label, string? description) => ((IKitField)_field).Describe(label, description);

    /// Sets the shown or hidden state outright, so calling it again with the same value changes nothing.
    public void Reveal(bool shown)
    {
        _field.Secret = !shown;
        _reveal.Glyph = shown ? Icon.EyeOff : Icon.Eye;
        // The label closure captures this call's shown value and replaces the constructor's
        // closure, which read Secret.
        _reveal.Label = () => shown ? L.Kit.Password.Hide : L.Kit.Password.Show;
    }

    private void Typed(InputEvent input)
    {
        // Only key presses count, so releases and non-key events leave the guess and the warning
        // unchanged.
        if (input is not InputEventKey key || !key.Pressed) return;
        if (key.Keycode == Key.Capslock) _capsLock.CapsLockPressed();
        else if (key.Unicode > 0) _capsLock.Typed((char)key.Unicode, key.ShiftPressed);
        ShowCapsLock();
    }

    /// <summary>
    /// The warning shows only while the field has focus and the guess's On compares equal to true.
    /// </summary>
    private void ShowCapsLock() => _caps.Visible = _field.HasFocus() && _capsLock.On == true;
}
