using System;
using System.Collections.Generic;
using System.Linq;
using AlteTor.Localization;
using AlteTor.Game.Input;
using AlteTor.Game.Theme;
using Godot;

namespace AlteTor.Game.Kit;

// One choice from many, as a button that opens a KitSelectList below it. Options are whatever the screen
// hands, small or long, in the same control.
public partial class KitSelect : Button, IKitField
{
    public const int SearchFrom = 11;

    readonly IReadOnlyList<ChoiceOption> _options;
    string? _selected;
    KitSelectList? _list;
    bool _opening;
    Func<UiText>? _disabledReason;
    string _hint = "";

    public KitSelect(IReadOnlyList<ChoiceOption> options, string? selected = null)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _selected = selected;
        ThemeTypeVariation = Variations.SelectButton;
        Alignment = HorizontalAlignment.Left;
        TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        FocusMode = FocusModeEnum.All;
        MouseDefaultCursorShape = CursorShape.PointingHand;
        // The chevron down at the field's right edge, where a select shows its affordance.
        IconAlignment = HorizontalAlignment.Right;
        Icon = Icons.Get(AlteTor.Game.Theme.Icon.ChevronDown, 16);

        Pressed += Open;
        // Leaving only counts when no list is opening or open; an open list answers for the select.
        FocusExited += () => { if (!_opening && List == null) Left?.Invoke(); };
        KitBindings.BindLocale(this, _ => Refresh());
    }

    public KitSelect() : this(Array.Empty<ChoiceOption>())
    {
    }

    public event Action? Changed;
    public event Action? Left;

    // The select is a Button, so it reports through the press above.
    public event Action? Submitted
    {
        add { }
        remove { }
    }
    public IReadOnlyList<ChoiceOption> Options => _options;

    public string? Selected
    {
        get => _selected;
        set
        {
            // A key absent from the options is kept as it is. The caption then shows the prompt to
            // choose, while Value still returns the key.
            _selected = value;
            Refresh();
        }
    }

    // The open list, if any, otherwise null, also once a pick has closed it.
    public KitSelectList? List => _list is { IsOpen: true } ? _list : null;

    public Control FocusTarget => this;
    public string Value => _selected ?? "";

    public bool Off
    {
        get => Disabled;
        set => ChoiceLook.Disable(this, value);
    }

    // The caption for telling why the select will not open, or null for none.
    public Func<UiText>? DisabledReason
    {
        get => _disabledReason;
        set
        {
            _disabledReason = value;
            // Disabled is read each time the tip shows, so it follows later Off changes.
            KitTooltip.SetDisabledReason(this, () => Disabled, value);
        }
    }
    public Func<UiText>? OwnHint => null;
    public Msg? OwnError() => null;

    // The error frame on the closed control, as the text boxes show when they hold an invalid value.
    public void ShowInvalid(bool invalid)
    {
        if (invalid)
        {
            // Only the normal and hover frames take the error look; the other states keep the
            // theme's frames.
            var frame = GetThemeStylebox(ThemeItems.Normal, Variations.InputError);
            AddThemeStyleboxOverride(ThemeItems.Normal, frame);
            AddThemeStyleboxOverride(ThemeItems.Hover, GetThemeStylebox(ThemeItems.Hover, Variations.InputError));
        }
        else
        {
            RemoveThemeStyleboxOverride(ThemeItems.Normal);
            RemoveThemeStyleboxOverride(ThemeItems.Hover);
        }
    }

    void IKitField.Describe(string label, string description)
    {
        this.AccessibilityName = label;
        // Kept for Refresh, which joins it to the caption.
        _hint = description ?? "";
        Refresh();
    }

    // Opens the list beneath the button, or does nothing when one is open already or there are no options.
    // _opening holds FocusExited off for the whole assignment, so a focus hop inside it cannot answer Left
    // before the list exists.
    public void Open()
    {
        if (List is not null || _options.Count == 0) return;

        _opening = true;
        try
        {
            _list = KitSelectList.OpenBelow(this, _options, _selected, key =>
            {
                // Picking the current choice again raises no Changed.
                if (key == _selected) return;
                // The pick goes through the property, so the caption refreshes before Changed
                // fires.
                Selected = key;
                Changed?.Invoke();
            });
        }
        finally
        {
            // Cleared in finally, so a throw from OpenBelow cannot leave FocusExited silenced for
            // good.
            _opening = false;
        }
    }

    // Re-measured whenever the theme changes.
    public override void _Notification(int what)
    {
        if (what == NotificationThemeChanged) KitHeight.Hold(this);
    }

    // ui_down and ui_up open it, so the list is reachable from the keyboard.
    public override void _GuiInput(InputEvent @event)
    {
        if (@event is InputEventKey { Pressed: true } key
            && (key.IsAction(UiActions.Down) || key.IsAction(UiActions.Up)))
        {
            // The arrow is eaten even when Open does nothing, as with no options or a list already
            // open.
            Open();
            // Eaten here, so the arrow does not also move focus.
            AcceptEvent();
        }
    }

    void Refresh()
    {
        // Outside the tree nothing is set, and the caption waits for a later Refresh.
        if (!IsInsideTree()) return;
        var localizer = AppHost.Of(this).Localizer;
        // No matching option leaves the prompt to choose as the caption.
        var chosen = _options.FirstOrDefault(option => option.Key == _selected);
        // A null selection and a key absent from the options both show the prompt.
        Text = chosen is null ? localizer.Text(L.Kit.Select.Choose) : chosen.Label().Resolve(localizer);
        // Screen readers hear the caption alone, or joined with the hint when Describe gave one.
        this.AccessibilityDescription = _hint.Length == 0
            ? Text
            : localizer.Text(L.Kit.Field.Described(Text, _hint));
    }
}
