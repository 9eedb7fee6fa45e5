/*
 * Builds the Accessibility section of Settings from two switches, a subheading, a paragraph and
 * three selects. Each control reads its current value through a lambda and writes through a static
 * function that returns a modified copy of the settings record using "with". Comfort changes
 * replace only one field of the nested Comfort record.
 */
using System.Linq;
using AlteTor.App;
using AlteTor.App.Theming;
using AlteTor.Game.Kit;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using AlteTor.Stage;

namespace AlteTor.Game.Shell.Settings;

using static AlteTor.Localization.L.Panels;

/// <summary>
/// Settings ▸ Accessibility: reduced motion; colour vision — switching the colour system to
/// the accessible palette; and Comfort, the camera's smoothing, maximum speed and field of
/// view (ClientSettings.Comfort).
/// </summary>
public partial class AccessibilitySettings : SettingsSection
{
    public AccessibilitySettings() : base("accessibility")
    {
    }

    /// <inheritdoc />
    protected override void Compose()
    {
        // The on state is read from the host's theme options, while toggling writes ReducedMotion
        // into the settings copy.
        Switch("ReducedMotion", () => L.Panels.Settings.Accessibility.ReducedMotion, () => L.Panels.Settings.Accessibility.ReducedMotionHint,
            () => Shell.Host.ThemeOptions.ReducedMotion, static (settings, on) => settings with { ReducedMotion = on });
        // Only ColorBlindSafe reads as on; turning the switch off always stores Default, so any other
        // palette is replaced once toggled.
        Switch("ColorVision", () => L.Panels.Settings.Accessibility.ColorVision, () => L.Panels.Settings.Accessibility.ColorVisionHint,
            () => Settings.ColorVision == ColorVision.ColorBlindSafe, static (settings, on) => settings with { ColorVision = on ? ColorVision.ColorBlindSafe : ColorVision.Default });
        // The subheading is added as a node named "Comfort" and opens the camera comfort group.
        Add<Godot.Label>("Comfort", Subheading("Comfort", () => L.Panels.Settings.Accessibility.Comfort));
        Paragraph("ComfortAbout", () => L.Panels.Settings.Accessibility.ComfortAbout, true);
        // Option keys are the enum member names. The current value comes from ToString, and a
        // chosen key goes back through Enum.Parse, so each key must match a CameraSmoothing member
        // exactly or Parse throws.
        Select("Smoothing", () => L.Panels.Settings.Accessibility.Smoothing,
            [new ChoiceOption("None", () => L.Panels.Settings.Accessibility.SmoothingNone), new ChoiceOption("Light", () => L.Panels.Settings.Accessibility.SmoothingLight), new ChoiceOption("Standard", () => L.Panels.Settings.Accessibility.SmoothingStandard), new ChoiceOption("Strong", () => L.Panels.Settings.Accessibility.SmoothingStrong)],
            () => Settings.Comfort.Smoothing.ToString(), static (settings, key) => settings with { Comfort = settings.Comfort with { Smoothing = global::System.Enum.Parse<CameraSmoothing>(key) } }, () => L.Panels.Settings.Accessibility.SmoothingHint);
        // Uses the same name round trip as Smoothing, with keys that must match CameraSpeed
        // members.
        Select("MaximumSpeed", () => L.Panels.Settings.Accessibility.MaximumSpeed,
            [new ChoiceOption("Unlimited", () => L.Panels.Settings.Accessibility.SpeedUnlimited), new ChoiceOption("Moderate", () => L.Panels.Settings.Accessibility.SpeedModerate), new ChoiceOption("Slow", () => L.Panels.Settings.Accessibility.SpeedSlow)],
            () => Settings.Comfort.MaximumSpeed.ToString(), static (settings, key) => settings with { Comfort = settings.Comfort with { MaximumSpeed = global::System.Enum.Parse<CameraSpeed>(key) } }, () => L.Panels.Settings.Accessibility.MaximumSpeedHint);
        // Options come from CameraComfort.FieldsOfView, keyed by invariant-culture digits; for
        // example, 90 becomes "90", and int.Parse turns "90" back into 90.
        Select("FieldOfView", () => L.Panels.Settings.Accessibility.FieldOfView,
            [.. CameraComfort.FieldsOfView.Select(degrees => new ChoiceOption(degrees.ToString(global::System.Globalization.CultureInfo.InvariantCulture), () => L.Panels.Settings.Accessibility.FieldOfViewValue(degrees)))],
            () => Settings.Comfort.FieldOfView.ToString(global::System.Globalization.CultureInfo.InvariantCulture), static (settings, key) => settings with { Comfort = settings.Comfort with { FieldOfView = int.Parse(key, global::System.Globalization.CultureInfo.InvariantCulture) } }, () => L.Panels.Settings.Accessibility.FieldOfViewHint);
    }
}
