/*
 * Builds the Privacy settings section top to bottom: the diagnostics switch bound to
 * SendDiagnostics, an intro paragraph, a list of bulleted items each with its own message, a
 * secondary paragraph and a link to the privacy page.
 */
using System;
using AlteTor.App.Entry;
using AlteTor.App.Theming;
using AlteTor.Game.Kit;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using Godot;

namespace AlteTor.Game.Shell.Settings;

/// <summary>
/// The Privacy section: the one switch, what it would carry, and what is never read.
/// </summary>
public partial class PrivacySettings : SettingsSection
{
    public PrivacySettings() : base("privacy") { }

    protected override void Compose()
    {
        Switch("Send", () => L.Panels.Settings.Privacy.Send, () => L.Panels.Settings.Privacy.Off,
            () => Settings.SendDiagnostics, (settings, on) => settings with { SendDiagnostics = on });

        Paragraph("Intro", () => L.Panels.Settings.Privacy.Intro);

        // Each Item call appends one row, so the list shows the items in call order.
        var list = Add<VBoxContainer>("Sent", new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Pass });
        list.ThemeTypeVariation = Variations.GapXs;
        Item(list, "InstallId", () => L.Panels.Settings.Privacy.InstallId);
        Item(list, "Build", () => L.Panels.Settings.Privacy.Build);
        Item(list, "Crash", () => L.Panels.Settings.Privacy.Crash);
        Item(list, "Performance", () => L.Panels.Settings.Privacy.Performance);
        Item(list, "When", () => L.Panels.Settings.Privacy.When);

        Paragraph("Never", () => L.Panels.Settings.Privacy.Never, secondary: true);

        SiteLink("Policy", () => L.Panels.Settings.Privacy.Policy, SiteLinks.Privacy);
    }

    /// <summary>One bulleted line, its text in its own message.</summary>
    private static void Item(VBoxContainer list, string name, Func<Msg> text)
    {
        var row = new HBoxContainer
        {
            Name = name,
            ThemeTypeVariation = Variations.GapSm,
            MouseFilter = Control.MouseFilterEnum.Pass,
        };

        // ShrinkBegin keeps the bullet on the first line when the text beside it runs to more
        // lines, and Ignore lets mouse input pass through it.
        var bullet = new Label
        {
            Name = "Bullet", Text = "•",
            ThemeTypeVariation = Variations.TextBody,
            SizeFlagsVertical = Control.SizeFlags.ShrinkBegin,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        // The accent colour is overridden on this label only, so the item text keeps the colour
        // from its own style.
        bullet.AddThemeColorOverride(ThemeItems.FontColor, GamePalette.Accent);
        row.AddChild(bullet, false);

        var item = KitText.Make(TextStyle.Body, () => text(), true);
        item.Name = "Text";
        // ExpandFill gives the text all the row width the bullet leaves over.
        item.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        row.AddChild(item, false);

        list.AddChild(row, false);
    }
}
