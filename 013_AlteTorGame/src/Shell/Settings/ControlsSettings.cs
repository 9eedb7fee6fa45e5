/*
 * Builds the mouse-and-keys settings page: three camera sensitivity selects, three inversion
 * switches, then one captioned block per shortcut group, and a button that opens the shortcuts
 * help panel. Sensitivity and Invert wrap the base Select and Switch helpers. Each one reads the
 * current value from Settings.Camera and writes back a copy of the settings with one camera field
 * replaced. Sensitivity options carry their value as an invariant-culture string, so Key and the
 * parse in Sensitivity must stay in step. Row finds a shortcut row by the node name formed from
 * its action and context.
 */
using System;
using System.Linq;
using AlteTor.App.Shell;
using AlteTor.Game.Kit;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using AlteTor.Stage;
using AlteTor.Workspace;
using Godot;

namespace AlteTor.Game.Shell.Settings;

/// <summary> Settings → Mouse &amp; keys: the pointer, then every shortcut. </summary>
public partial class ControlsSettings : SettingsSection
{
    /// <summary>
    /// Assigned only in Compose, so it is unset until the page has been composed.
    /// </summary>
    public KitButton OpenShortcuts { get; private set; } = null!;

    public ControlsSettings() : base("controls") { }

    protected override void Compose()
    {
        Add("About", Subheading("About", () => L.Panels.Settings.Controls.About));

        Sensitivity("Orbit", () => L.Panels.Settings.Controls.Orbit,
            camera => camera.Orbit, (camera, value) => camera with { Orbit = value });
        Sensitivity("Pan", () => L.Panels.Settings.Controls.Pan,
            camera => camera.Pan, (camera, value) => camera with { Pan = value });
        Sensitivity("Zoom", () => L.Panels.Settings.Controls.Zoom,
            camera => camera.Zoom, (camera, value) => camera with { Zoom = value });

        Invert("InvertVertical", () => L.Panels.Settings.Controls.InvertVertical,
            () => L.Panels.Settings.Controls.InvertVerticalHint,
            camera => camera.InvertVertical, (camera, on) => camera with { InvertVertical = on });
        Invert("InvertHorizontal", () => L.Panels.Settings.Controls.InvertHorizontal,
            () => L.Panels.Settings.Controls.InvertHorizontalHint,
            camera => camera.InvertHorizontal, (camera, on) => camera with { InvertHorizontal = on });
        Invert("InvertWheel", () => L.Panels.Settings.Controls.InvertWheel,
            () => L.Panels.Settings.Controls.InvertWheelHint,
            camera => camera.InvertWheel, (camera, on) => camera with { InvertWheel = on });

        // Shortcut groups appear in this call order: stage, panels, general.
        Add("Keys", Subheading("Keys", () => L.Panels.Settings.Controls.Keys));
        Shortcuts(ShortcutGroup.Stage, () => L.Panels.Shortcuts.Stage);
        Shortcuts(ShortcutGroup.Panels, () => L.Panels.Shortcuts.Panels);
        Shortcuts(ShortcutGroup.General, () => L.Panels.Shortcuts.General);
        OpenShortcuts = Add("OpenShortcuts", new KitButton(
            ButtonKind.Secondary, () => L.Panels.Settings.Controls.OpenShortcuts, Icon.Keyboard)
        { SizeFlagsHorizontal = SizeFlags.ShrinkBegin });
        // Opens the help panel at the "help.shortcuts" address through the shell's layout.
        OpenShortcuts.Pressed += () => Shell.Layout.Open(PanelAddress.Create("help.shortcuts"));
    }

    /// <summary>One shortcut's row, by action and context — for opening the catalog aimed at it.</summary>
    public ShortcutRowView Row(ShellAction action, ShortcutScope context) =>
        FindChild($"{action}{context}", true, false) as ShortcutRowView
        ?? throw new ArgumentException($"No row for {action} in {context}.", nameof(action));

    /// <summary>
    /// Each group gets its own VBox named "Shortcuts" plus the group. Rows keep catalog order, and
    /// a group with no catalog rows still shows its caption.
    /// </summary>
    private void Shortcuts(ShortcutGroup group, Func<UiText> title)
    {
        var page = new VBoxContainer
        {
            MouseFilter = MouseFilterEnum.Pass,
            ThemeTypeVariation = Variations.GapSm,
        };
        page.AddChild(Subheading("Caption", title));
        foreach (var row in ShortcutCatalog.Rows.Where(row => row.Group == group))
            page.AddChild(new ShortcutRowView(Shell, row));
        Add($"Shortcuts{group}", page);
    }

    private void Sensitivity(string name, Func<UiText> label,
        Func<CameraControls, double> read, Func<CameraControls, double, CameraControls> write)
    {
        // Option keys are the invariant strings of the allowed sensitivities, and labels show them
        // as rounded percents: 0.75 gives key "0.75" and label value 75. The current key is built
        // with the same Key, so it lines up with an option only when the stored value prints
        // identically.
        Select(name, label, [.. CameraControls.Sensitivities.Select(value => new ChoiceOption(
            Key(value), () => L.Panels.Settings.Controls.SensitivityValue(Math.Round(value * 100))))],
            () => Key(read(Settings.Camera)),
            (settings, key) => settings with
            {
                Camera = write(settings.Camera, double.Parse(key,
                    System.Globalization.CultureInfo.InvariantCulture)),
            });
    }

    /// <summary>
    /// Same read/copy-with pattern as Sensitivity, but for a boolean switch with a hint line.
    /// </summary>
    private void Invert(string name, Func<UiText> label, Func<UiText> hint,
        Func<CameraControls, bool> read, Func<CameraControls, bool, CameraControls> write) =>
        Switch(name, label, hint, () => read(Settings.Camera),
            (settings, on) => settings with { Camera = write(settings.Camera, on) });

    /// <summary>
    /// Invariant culture keeps the decimal point fixed, so a culture that uses a comma cannot break
    /// the round trip through double.Parse.
    /// </summary>
    private static string Key(double value) =>
        value.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
