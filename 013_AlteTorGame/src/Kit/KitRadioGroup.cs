using System;
using System.Collections.Generic;
using System.Linq;
using AlteTor.Localization;
using AlteTor.Game.Input;
using AlteTor.Game.Theme;
using Godot;

namespace AlteTor.Game.Kit;

// One choice from a few. Plain radio buttons rather than radio items in a popup: every choice on screen, and
// tab reaches the chosen one first. The surrounding column is the group; the buttons share a ButtonGroup for
// the look and the mark. FocusTarget is the chosen button, so focus lands once on the choice rather than on
// the frame around it.
public partial class KitRadioGroup : VBoxContainer, IKitField
{
    readonly ButtonGroup _group = new();
    readonly List<(ChoiceOption Option, CheckBox Radio)> _radios = [];
    bool _off;
    Func<UiText>? _disabledReason;

    public KitRadioGroup(IReadOnlyList<ChoiceOption> options, string? selected = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        Name = "RadioGroup";
        ThemeTypeVariation = Variations.GapHair;
        foreach (var option in options)
        {
            var radio = new CheckBox
            {
                ButtonGroup = _group,
                ToggleMode = true,
                MouseDefaultCursorShape = Control.CursorShape.PointingHand,
                ButtonPressed = option.Key == selected,
                CustomMinimumSize = new Vector2(0, 24),
            };
            // The arrows move focus and the choice with it, the way menu buttons step and select together.
            radio.GuiInput += input => Arrow(radio, input);
            radio.Toggled += on =>
            {
                // Only the one turning on. Flips back off too, and would ask the screen to revalidate twice.
                if (!on) return;
                // Order runs before Changed, so a listener already sees the new tab stop.
                Order();
                Changed?.Invoke();
            };
            radio.FocusExited += () => Left?.Invoke();
            KitBindings.BindLocale(radio, localizer =>
            {
                radio.Text = option.Label().Resolve(localizer);
                radio.AccessibilityName = radio.Text;
            });
            _radios.Add((option, radio));
            AddChild(radio);
        }
        // One in the tab order, or every radio of a form adds a stop of its own. Which one depends on the
        // selection.
        Order();
    }

    /// <summary>
    /// An empty group: Selected is null, Value is empty and FocusTarget is the column itself.
    /// </summary>
    public KitRadioGroup() : this(Array.Empty<ChoiceOption>())
    {
    }

    public event Action? Changed;

    public event Action? Left;

    // A choice reports by turning on, so the group raises no submit of its own.
    public event Action? Submitted
    {
        add { }
        remove { }
    }
    public IReadOnlyList<CheckBox> Radios => [.. _radios.Select(pair => pair.Radio)];

    public bool Off
    {
        get => _off;
        set
        {
            _off = value;
            foreach (var pair in _radios) ChoiceLook.Disable(pair.Radio, value);
        }
    }

    public Func<UiText>? DisabledReason
    {
        get => _disabledReason;
        set
        {
            _disabledReason = value;
            // The lambda reads _off each time the tip shows, so later Off changes need no new call
            // here.
            foreach (var pair in _radios) KitTooltip.SetDisabledReason(pair.Radio, () => _off, value);
        }
    }

    /// <summary>
    /// With no radio on, FirstOrDefault gives the default pair, whose Option is null, so Selected
    /// is null; Value turns that into an empty string.
    /// </summary>
    public string? Selected => _radios.FirstOrDefault(pair => pair.Radio.ButtonPressed).Option?.Key;
    /// <summary>
    /// Order leaves exactly one radio with FocusMode All whenever there is any radio, so only an
    /// empty group falls back to the column.
    /// </summary>
    public Control FocusTarget => (Control?)_radios.FirstOrDefault(pair => pair.Radio.FocusMode == FocusModeEnum.All).Radio ?? this;
    public string Value => Selected ?? "";
    public Func<UiText>? OwnHint => null;
    public Msg? OwnError() => null;
    // The error tone on both marks of every radio, or the theme's own marks back.
    public void ShowInvalid(bool invalid)
    {
        foreach (var pair in _radios)
        {
            var radio = pair.Radio;
            var tone = radio.GetThemeColor(ThemeKeys.Negative, ThemeKeys.Palette);
            if (invalid)
            {
                radio.AddThemeIconOverride(ThemeItems.RadioUnchecked, Marks.Get(Mark.RadioOff, MarkState.Error, tone));
                radio.AddThemeIconOverride(ThemeItems.RadioChecked, Marks.Get(Mark.RadioOn, MarkState.Error, tone));
            }
            else
            {
                radio.RemoveThemeIconOverride(ThemeItems.RadioUnchecked);
                radio.RemoveThemeIconOverride(ThemeItems.RadioChecked);
            }
        }
    }

    void IKitField.Describe(string label, string description)
    {
        this.AccessibilityName = label;
        var name = description.Length > 0
            ? AppHost.Of(this).Localizer.Text(L.Kit.Field.Described(label, description))
            : label;
        // Every radio carries the described text, since focus lands on a radio rather than on the
        // column.
        foreach (var pair in _radios) pair.Radio.AccessibilityDescription = name;
    }

    // One button tabs and draws the focus ring, the rest take focus on click only. One stop across them, the
    // arrows moving within.
    void Order()
    {
        var selected = _radios.FindIndex(pair => pair.Radio.ButtonPressed);
        // With no choice on yet, the first radio holds the tab stop. An empty group runs no loop.
        if (selected < 0) selected = 0;
        for (var i = 0; i < _radios.Count; i++)
            _radios[i].Radio.FocusMode = i == selected ? FocusModeEnum.All : FocusModeEnum.Click;
    }

    void Arrow(CheckBox radio, InputEvent input)
    {
        if (input is not InputEventKey { Pressed: true } key) return;
        // Forward or down the column, back or up it.
        var step = key.IsAction(UiActions.Down) || key.IsAction(UiActions.Right) ? 1
            : key.IsAction(UiActions.Up) || key.IsAction(UiActions.Left) ? -1 : 0;
        if (step == 0 || _radios.Count == 0) return;

        var index = _radios.FindIndex(pair => pair.Radio == radio);
        // Adding Count keeps the left side of % non-negative, so the step wraps. With three
        // radios, Up from index 0 gives (0 - 1 + 3) % 3 = 2, and Down from index 2 gives 0.
        var next = _radios[(index + step + _radios.Count) % _radios.Count].Radio;
        // Turning it on raises Toggled, which moves the tab stop and raises Changed before focus
        // arrives.
        next.ButtonPressed = true;
        next.GrabFocus();
        // The arrow did the job, moving focus onto the choice itself; left bubbling it would be answered twice.
        radio.AcceptEvent();
    }
}
