using System;
using AlteTor.Localization;
using Godot;

namespace AlteTor.Game.Kit;

/// <summary>A checkbox as <see cref="IKitField"/>, so "boolean" reads as a field — a toggle emits
/// <see cref="Changed"/> and there is no Submitted, because only the composite that owns this
/// knows a space means toggle here and Enter means submit there.</summary>
public partial class KitCheckbox : CheckBox, IKitField
{
    private readonly Func<UiText> _text;
    private Func<UiText>? _disabledReason;

    public KitCheckbox(Func<UiText> text)
    {
        _text = text ?? throw new ArgumentNullException(nameof(text));
        FocusMode = FocusModeEnum.All;
        MouseDefaultCursorShape = CursorShape.PointingHand;
        // Every toggle raises Changed; focus leaving raises Left, like a text field losing focus.
        Toggled += _ => Changed?.Invoke();
        FocusExited += () => Left?.Invoke();
        KitBindings.BindLocale(this, ApplyText);
    }
    public KitCheckbox() : this(() => default) {}
    public event Action? Changed;
    public event Action? Left;
    // Never raised: a checkbox does not submit on its own.
    public event Action? Submitted { add { } remove { } }

    public Control FocusTarget => this;
    /// <summary>
    /// A checked box reads as "on" and an unchecked one as the empty string.
    /// </summary>
    public string Value => ButtonPressed ? "on" : "";

    /// <summary>Disabled state, applied through the shared choice look.</summary>
    public bool Off { get => Disabled; set => ChoiceLook.Disable(this, value); }

    /// <summary>Why it's <see cref="Off"/>: a tooltip on the control itself, so no composite has to
    /// remember to forward it.</summary>
    public Func<UiText>? DisabledReason
    {
        get => _disabledReason;
        // The disabled state is read through a lambda, so the reason shows only while the box is
        // disabled.
        set { _disabledReason = value; KitTooltip.SetDisabledReason(this, () => Disabled, value); }
    }
    public Func<UiText>? OwnHint => null;
    public Msg? OwnError() => null;
    public bool CarriesItsLabel => true;

    public void ShowInvalid(bool invalid) => ChoiceLook.Invalid(this, invalid, false);
    /// <summary>
    /// The label is ignored because the checkbox shows its own words; only the description is
    /// applied.
    /// </summary>
    void IKitField.Describe(string label, string description) => this.AccessibilityDescription = description;

    public override void _Notification(int what)
    {
        if (what == NotificationThemeChanged)
            KitHeight.Hold(this);
    }

    private void ApplyText(Localizer localizer)
    {
        Text = _text().Resolve(localizer);
        this.AccessibilityName = Text;
    }
}
