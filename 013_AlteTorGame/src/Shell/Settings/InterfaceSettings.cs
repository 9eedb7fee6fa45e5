/*
 * Builds the interface section: a scale choice drawn from ClientSettings.Scales, a density choice
 * and a reduce-transparency switch, each reading Settings and writing back a modified copy.
 */
namespace AlteTor.Game.Shell.Settings;

using System;
using System.Globalization;
using System.Linq;
using AlteTor.App;
using AlteTor.Game.Kit;
using AlteTor.App.Theming;
using AlteTor.Localization;

/// <summary>
///     The scale knob and the transparency switch.
/// </summary>
public partial class InterfaceSettings : SettingsSection
{
    public InterfaceSettings() : base("interface") { }

    protected override void Compose()
    {
        // Options are keyed by Key and labelled in percent, so 1.25 gives key "1.25" and label
        // 125; the stored UiScale is keyed the same way to match an option.
        Select("Scale", () => L.Panels.Settings.Interface.Scale,
            ClientSettings.Scales.Select(scale => new ChoiceOption(Key(scale),
                () => L.Panels.Settings.Interface.ScaleValue(Math.Round(scale * 100)))).ToList(),
            () => Key(Settings.UiScale),
            (settings, key) => settings with
            {
                UiScale = double.Parse(key, CultureInfo.InvariantCulture)
            },
            null);

        // Keys must be DensityAdjustment member names, since the setter parses them with
        // Enum.Parse.
        Select("Density", () => L.Panels.Settings.Interface.Density, [
            new ChoiceOption("Looser", () => L.Panels.Settings.Interface.DensityLooser),
            new ChoiceOption("Standard", () => L.Panels.Settings.Interface.DensityStandard),
            new ChoiceOption("Tighter", () => L.Panels.Settings.Interface.DensityTighter)
        ],
            () => Settings.Density.ToString(),
            (settings, key) => settings with { Density = Enum.Parse<DensityAdjustment>(key) },
            () => L.Panels.Settings.Interface.DensityHint);

        Switch("ReduceTransparency", () => L.Panels.Settings.Interface.ReduceTransparency,
            () => L.Panels.Settings.Interface.ReduceTransparencyHint,
            () => Settings.ReduceTransparency,
            (settings, on) => settings with { ReduceTransparency = on });
    }

    /// <summary>
    /// Invariant culture with at most two decimals and no trailing zeros: 1.0 gives "1" and 1.5
    /// gives "1.5".
    /// </summary>
    private static string Key(double scale) => scale.ToString("0.##", CultureInfo.InvariantCulture);
}
