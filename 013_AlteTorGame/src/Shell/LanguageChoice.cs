using AlteTor.App;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using Godot;

namespace AlteTor.Game.Shell;

/// <summary>
/// One toggle button per language; the button of the current language is shown pressed.
/// Pressing one sets the localizer's locale.
/// </summary>
public partial class LanguageChoice : HBoxContainer
{
    /// <summary>The untouched variation a pressed button puts on, so the theme's default type decides it.</summary>
    private static readonly StringName NoVariation = "";

    private readonly Dictionary<string, Button> _buttons = [];
    private Localizer? _localizer;

    /// <summary>The buttons by language tag, so that a test can press one by name.</summary>
    public IReadOnlyDictionary<string, Button> LanguageButtons => _buttons;

    /// <summary>Builds one button per language from the shell's localizer.</summary>
    public void Build(ShellContext shell, IEnumerable<Language> languages, BoxContainer.AlignmentMode alignment)
    {
        ArgumentNullException.ThrowIfNull(shell);
        Build(shell.Localizer, languages, alignment);
    }

    /// <summary>Builds one button per language, tied to the localizer whose locale they set.</summary>
    public void Build(Localizer localizer, IEnumerable<Language> languages, BoxContainer.AlignmentMode alignment)
    {
        ArgumentNullException.ThrowIfNull(localizer);
        ArgumentNullException.ThrowIfNull(languages);

        _localizer = localizer;
        Name = "Languages";
        Alignment = alignment;
        // The gap between the buttons comes from a theme variation.
        MouseFilter = MouseFilterEnum.Pass;
        ThemeTypeVariation = Variations.GapSm;

        // One group, so only one button is pressed at a time.
        var group = new ButtonGroup();
        foreach (var language in languages)
        {
            var locale = language.Tag;
            var button = new Button
            {
                Name = "Language-" + locale,
                ToggleMode = true,
                ButtonGroup = group,
                MouseDefaultCursorShape = CursorShape.PointingHand,
                Text = language.Name
            };
            button.Pressed += () => _localizer!.SetLocale(locale);
            _buttons[locale] = button;
            AddChild(button);
        }

        // Matches the buttons to the current locale now; the subscription below only catches later
        // changes.
        Sync();
        // Does nothing if Build runs before the node is in a tree; _Notification applies the
        // heights on each later theme change.
        HoldHeights();
        // Subscribe and unsubscribe are handed over as a pair, so the handler on the localizer can
        // be removed as well as added.
        NodeBindings.Bind(
            this,
            () => _localizer!.LocaleChanged += Sync,
            () => _localizer!.LocaleChanged -= Sync);
    }

    /// <summary>Holds the buttons' heights again whenever the theme changes.</summary>
    public override void _Notification(int what)
    {
        if (what == NotificationThemeChanged) { HoldHeights(); }
    }

    /// <summary>Gives every button the theme's control height as its minimum; only once the node is in a tree.</summary>
    private void HoldHeights()
    {
        // Outside a tree the inherited theme cannot be resolved, so the constant would not be the
        // theme's.
        if (!IsInsideTree()) { return; }

        // Only the height is held; the width is left to grow with the text.
        var height = GetThemeConstant(ThemeKeys.ControlHeight, ThemeKeys.Kit);
        foreach (var button in _buttons.Values)
        {
            button.CustomMinimumSize = new Vector2(0, height);
        }
    }

    private void Sync()
    {
        // If the localizer's locale matches no tag, no button is pressed and every button shows as
        // a ghost button.
        foreach (var (locale, button) in _buttons)
        {
            var current = locale == _localizer!.Locale;
            // Sets the pressed state without emitting the button's signals, so a locale change
            // made elsewhere does not act like a user press.
            button.SetPressedNoSignal(current);
            // The current language keeps the theme's default button look; the others are ghost buttons.
            button.ThemeTypeVariation = current ? NoVariation : Variations.ButtonGhost;
        }
    }
}
