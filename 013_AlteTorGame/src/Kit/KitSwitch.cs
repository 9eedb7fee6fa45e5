using System;
using AlteTor.Localization;
using AlteTor.Game.Theme;
using Godot;

namespace AlteTor.Game.Kit;

/// <summary>On/off as Godot's <see cref="CheckButton"/> — the toggle <em>is</em> the value.</summary>
/// <remarks>
/// Same constructor-bound-texts / <see cref="KitBindings.BindLocale"/> shape the other fields use.
/// Activation does <em>not</em> publish:
/// Godot already emits <c>Toggled</c>, which is <see cref="Changed"/> — relaying <c>Pressed</c> too
/// would act twice. <see cref="Left"/> has no native equivalent, so focus-exit relays it.
/// </remarks>
public partial class KitSwitch : CheckButton, IKitField
{
    private readonly Func<UiText> _text;
    private Func<UiText>? _disabledReason;

    /// <param name="text">against <see cref="Localizer.Current"/>, re-read on a language change.</param>
    public KitSwitch(Func<UiText> text)
    {
        // A null text function fails here, at construction, rather than later when the first
        // language change resolves it.
        _text = text ?? throw new ArgumentNullException(nameof(text));

        // Keyboard focus must be reachable for FocusExited to fire, and that is the only source of
        // Left.
        FocusMode = FocusModeEnum.All;
        MouseDefaultCursorShape = CursorShape.PointingHand;
        Toggled += _ => Changed?.Invoke();
        FocusExited += () => Left?.Invoke();
        KitBindings.BindLocale(this, Localized);
    }

    public KitSwitch() : this(() => default) { }

    /// <summary>Toggled, by press or space — the toggle is the issue.</summary>
    public event Action? Changed;
    /// <summary>Focus left the control.</summary>
    public event Action? Left;
    /// <remarks>Never fires (see the type doc — Toggled is the single issue edge); present to satisfy <see cref="IKitField"/>.</remarks>
    public event Action? Submitted { add { } remove { } }
    /// <summary>The focusable node.</summary>
    public Control FocusTarget => this;
    /// <summary><c>"on"</c> or <c>""</c> — a CheckButton has no separate on-state string.</summary>
    public string Value => ButtonPressed ? "on" : "";
    /// <inheritdoc cref="KitSegmented.Off"/>
    public bool Off { get => base.Disabled; set => ChoiceLook.Disable(this, value); }
    /// <summary>Why off — a tooltip.</summary>
    public Func<UiText>? DisabledReason
    {
        get => _disabledReason;
        set
        {
            _disabledReason = value;
            // The disabled state is passed as a function, so the tooltip checks Disabled when it
            // is shown and follows later changes to Off without being set again.
            KitTooltip.SetDisabledReason(this, () => base.Disabled, value);
        }
    }
    /// <summary>Nothing typed to validate.</summary>
    public Func<UiText>? OwnHint => null;
    /// <summary>Nothing typed to validate.</summary>
    public Msg? OwnError() => null;
    /// <summary>Button text is the control's own label; the switch must not double it as a value.</summary>
    public bool CarriesItsLabel => true;

    /// <inheritdoc cref="KitSegmented.ShowInvalid"/>
    public void ShowInvalid(bool invalid)
    {
        ChoiceLook.Invalid(this, invalid, true);
    }

    /// <summary>
    /// The label argument is dropped because the button text already shows it (see
    /// CarriesItsLabel); only the description is kept.
    /// </summary>
    void IKitField.Describe(string label, string description) => this.AccessibilityDescription = description;

    /// <summary>Identity redrew (font trio, so a larger font can grow it).</summary>
    public override void _Notification(int what)
    {
        // Each theme change holds the height again, so a larger font can grow the switch.
        if (what == NotificationThemeChanged)
            KitHeight.Hold(this);
    }

    private void Localized(Localizer localizer)
    {
        Text = _text().Resolve(localizer);
        // The accessible name copies the resolved text, so it follows each language change.
        this.AccessibilityName = Text;
    }
}
