/*
 * Builds the language-and-time settings page: a labelled language chooser, a clock select, and a
 * read-only line naming the current time zone. Each clock option labels itself by formatting one
 * fixed sample instant through the active language's date formatter, under its own cycle or under
 * the language's default. That lets the user see how times will look. The "language" key stands
 * for a null Clock setting, and the other keys are HourCycle names parsed back with Enum.Parse.
 */
using System;
using System.Collections.Generic;
using AlteTor.App.Shell;
using AlteTor.App.Theming;
using AlteTor.Game.Kit;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using Godot;

namespace AlteTor.Game.Shell.Settings;

/// <summary> Settings → Language &amp; time. </summary>
public partial class GeneralSettings : SettingsSection
{
    /// <summary>The choice that picks the 12- or 24-hour cycle by language — the default.</summary>
    private const string ByLanguage = "language";

    /// <summary>
    /// The sample hour is past noon, so 12- and 24-hour output visibly differ.
    /// </summary>
    private static readonly DateTimeOffset Sample = new(2026, 1, 1, 14, 30, 0, TimeSpan.Zero);
    /// <summary>
    /// A single chooser, filled in Compose; LanguageButtons exposes its buttons.
    /// </summary>
    private readonly LanguageChoice _languages = new();

    public IReadOnlyDictionary<string, Button> LanguageButtons => _languages.LanguageButtons;

    public GeneralSettings() : base("general") { }

    protected override void Compose()
    {
        var language = Add("Language", new VBoxContainer { MouseFilter = MouseFilterEnum.Pass });
        language.ThemeTypeVariation = Variations.GapSm;
        var languageLabel = KitText.Make(TextStyle.Label, () => L.Locale.Label, false);
        languageLabel.Name = "Label";
        languageLabel.AddThemeColorOverride(ThemeItems.FontColor, GamePalette.TextSecondary);
        language.AddChild(languageLabel);
        _languages.Name = "Choices";
        // Offers the localizer's languages, aligned to the start of the row.
        _languages.Build(Shell, Shell.Localizer.Languages, BoxContainer.AlignmentMode.Begin);
        language.AddChild(_languages);

        // The current key is the enum name from ToString, which matches the nameof keys, or
        // ByLanguage when Clock is null. Picking ByLanguage stores null.
        Select("Clock", () => L.Panels.Settings.Clock.Label,
            [
                new ChoiceOption(ByLanguage, () => L.Panels.Settings.Clock.Language(Example(null))),
                new ChoiceOption(nameof(HourCycle.H23), () => L.Panels.Settings.Clock.H24(Example(HourCycle.H23))),
                new ChoiceOption(nameof(HourCycle.H12), () => L.Panels.Settings.Clock.H12(Example(HourCycle.H12))),
            ],
            () => Settings.Clock?.ToString() ?? ByLanguage,
            (settings, key) => settings with
            {
                Clock = key == ByLanguage ? null : Enum.Parse<HourCycle>(key),
            });

        var timeZone = Add("TimeZone", new VBoxContainer { MouseFilter = MouseFilterEnum.Pass });
        timeZone.ThemeTypeVariation = Variations.GapXs;
        var timeZoneLabel = KitText.Make(TextStyle.Label, () => L.Panels.Settings.TimeZone.Label, false);
        timeZoneLabel.Name = "Label";
        timeZoneLabel.AddThemeColorOverride(ThemeItems.FontColor, GamePalette.TextSecondary);
        timeZone.AddChild(timeZoneLabel);
        // Names the localizer's time zone as of the current UTC instant.
        timeZone.AddChild(Hint("Value", () => L.Panels.Settings.TimeZone.Value(
            StatusLine.ZoneName(Shell.Localizer.Dates.TimeZone, DateTimeOffset.UtcNow))));
    }

    /// <summary>The sample instant under a cycle, as a set setting would print it, or under the language's.</summary>
    private string Example(HourCycle? cycle) => Shell.Localizer.Language.Dates.Format(Sample, date: null, time: TimeStyle.Short, hourCycle: cycle);
}
