using System;
using AlteTor.App.Kit;
using AlteTor.Localization;
using Godot;

namespace AlteTor.Game.Kit;

/// <summary>
/// A numeric slider paired with a typed number input, the two kept in step:
/// the handle for the feel, the typed twin for the exact figure.
///
/// The slider is the focus target and carries the accessible label; the
/// typed twin beside it is described with a label of its own.
/// </summary>
public partial class KitSlider : HBoxContainer, IKitField
{
    private readonly HSlider _slider;
    private readonly KitNumberInput _exact;
    /// <summary>
    /// Each side writes the other, and that write raises the other's ValueChanged in turn. While
    /// this flag is set the echo is dropped, so one user change raises Changed once.
    /// </summary>
    private bool _syncing;

    public KitSlider(NumberRules rules, double value)
    {
        ArgumentNullException.ThrowIfNull(rules);
        // Both bounds must be set, because the handle needs ends. The pattern also binds them to
        // low and high for the slider below.
        if (rules.Minimum is not { } low || rules.Maximum is not { } high)
        {
            throw new ArgumentException("A slider needs a minimum and a maximum.", nameof(rules));
        }

        Name = "SliderInput";
        ThemeTypeVariation = AlteTor.Game.Theme.Variations.GapMd;

        _slider = new HSlider
        {
            Name = nameof(Slider),
            MinValue = low,
            MaxValue = high,
            Step = rules.Step,
            Value = value,
            FocusMode = FocusModeEnum.All,
            MouseDefaultCursorShape = CursorShape.PointingHand,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
            CustomMinimumSize = new(160, 24),
        };
        AddChild(_slider);

        // The exact figure keeps the rules but does not offer the maximum.
        _exact = new(rules with { OffersMaximum = false }, value)
        {
            Name = nameof(Exact),
            SizeFlagsHorizontal = SizeFlags.Fill,
        };
        AddChild(_exact);

        _slider.ValueChanged += moved =>
        {
            // Ignore the echo of a value this control just set on the slider.
            if (_syncing) return;
            _syncing = true;
            _exact.SetNumber(moved);
            _syncing = false;
            // Changed is raised after the flag clears, so a handler that sets the value again
            // still syncs.
            Changed?.Invoke();
        };
        _exact.ValueChanged += typed =>
        {
            // A null typed value, such as text that is not a number, leaves the handle where it is
            // and raises no Changed.
            if (_syncing || typed is not { } figure) return;
            _syncing = true;
            _slider.Value = figure;
            _syncing = false;
            Changed?.Invoke();
        };
        _slider.FocusExited += () => Left?.Invoke();
        _exact.Left += () => Left?.Invoke();
        _exact.Submitted += () => Submitted?.Invoke();

        // The typed twin starts with a generic label and no description. Describe later gives it a
        // label built from the field's own.
        KitBindings.BindLocale(this, localizer =>
            ((IKitField)_exact).Describe(localizer.Text(L.Kit.Slider.Exact), ""));
    }

    /// <summary>
    /// This default is a 0 to 100 range starting at 50.
    /// </summary>
    public KitSlider() : this(
        new NumberRules { Minimum = 0, Maximum = 100 },
        value: 50)
    {
    }

    public event Action? Changed;
    public event Action? Left;
    public event Action? Submitted;

    public HSlider Slider => _slider;
    public KitNumberInput Exact => _exact;
    /// <summary>
    /// Godot's Range clamps to the bounds, so this can differ from the figure passed in. For
    /// example, 150 on a 0 to 100 slider reads 100.
    /// </summary>
    public double Number => _slider.Value;
    public Control FocusTarget => _slider;

    /// <summary>The typed figure as text.</summary>
    public string Value => _exact.Value;

    /// <summary>
    /// Off. An off slider is not editable, shows the forbidden cursor and
    /// fills its grabber area with the track's stylebox; the typed figure
    /// goes off alongside.
    /// </summary>
    public bool Off
    {
        get => _exact.Off;
        set
        {
            _exact.Off = value;
            _slider.Editable = !value;
            _slider.MouseDefaultCursorShape = value ? CursorShape.Forbidden : CursorShape.PointingHand;
            if (value)
            {
                // The grabber area takes the track's own stylebox.
                var held = _slider.GetThemeStylebox(AlteTor.Game.Theme.ThemeItems.Slider);
                _slider.AddThemeStyleboxOverride(AlteTor.Game.Theme.ThemeItems.GrabberArea, held);
                _slider.AddThemeStyleboxOverride(AlteTor.Game.Theme.ThemeItems.GrabberAreaHighlight, held);
            }
            else
            {
                _slider.RemoveThemeStyleboxOverride(AlteTor.Game.Theme.ThemeItems.GrabberArea);
                _slider.RemoveThemeStyleboxOverride(AlteTor.Game.Theme.ThemeItems.GrabberAreaHighlight);
            }
        }
    }

    /// <inheritdoc cref="KitNumberInput.DisabledReason"/>
    public Func<UiText>? DisabledReason
    {
        get => _exact.DisabledReason;
        set
        {
            _exact.DisabledReason = value;
            // The predicate reads Editable each time it is asked, so the tooltip follows later
            // changes to Off.
            KitTooltip.SetDisabledReason(_slider, () => !_slider.Editable, value);
        }
    }

    /// <inheritdoc cref="KitNumberInput.OwnHint" />
    public Func<UiText>? OwnHint => _exact.OwnHint;

    /// <inheritdoc cref="KitNumberInput.OwnError" />
    public Msg? OwnError() => _exact.OwnError();

    public void ShowInvalid(bool invalid) => _exact.ShowInvalid(invalid);

    // For a screen reader the slider is the field, so the label and the note
    // go on it, and the typed twin gets a label built from the same words.
    void IKitField.Describe(string label, string? description)
    {
        _slider.AccessibilityName = label;
        _slider.AccessibilityDescription = description;
        ((IKitField)_exact).Describe(
            AppHost.Of(this).Localizer.Text(L.Kit.Slider.ExactOf(label)),
            description);
    }
}
