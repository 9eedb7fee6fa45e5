/*
 * Builds the Notices settings section: a Do Not Disturb switch, then a captioned three-column grid
 * with one row per notification category, holding a checkbox for toasts and one for the notice
 * centre. Each checkbox reads and writes only its own category within that column's CategorySet in
 * ClientSettings. The grid fills children left to right, so each category must add exactly its
 * label and then its two boxes, in that order.
 */
using System;
using AlteTor.App;
using AlteTor.App.Notifications;
using AlteTor.App.Theming;
using AlteTor.Game.Kit;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using Godot;

namespace AlteTor.Game.Shell.Settings;

/// <summary>The Notices section: routing as a category × toast / notice-centre grid.</summary>
public partial class NoticesSettings : SettingsSection
{
    public NoticesSettings() : base("notices") { }

    protected override void Compose()
    {
        Switch("DoNotDisturb", () => L.Panels.Settings.Notices.DoNotDisturb, () => L.Panels.Settings.Notices.DoNotDisturbHint,
            () => Settings.DoNotDisturb, (settings, on) => settings with { DoNotDisturb = on });

        // A button diverges from its neighbours when toggled on, so each follows its own cell.
        var matrix = Add<VBoxContainer>("Matrix", new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Pass });
        matrix.ThemeTypeVariation = Variations.GapSm;
        var caption = KitText.Make(TextStyle.Caption, () => L.Panels.Settings.Notices.Matrix);
        caption.Name = "Label";
        matrix.AddChild(caption, false);

        // Three columns match the heading row and the three children added per category; with,
        // say, three categories the grid holds twelve children in four rows.
        var grid = new GridContainer
        {
            Name = "Grid", Columns = 3,
            ThemeTypeVariation = Variations.GridGap, MouseFilter = Control.MouseFilterEnum.Pass,
        };
        // Only the category heading expands, so the label column takes the spare width while the
        // checkbox columns stay narrow.
        grid.AddChild(Heading("Category", () => L.Panels.Settings.Notices.Category, expand: true), false);
        grid.AddChild(Heading("Toast", () => L.Panels.Settings.Notices.Toast), false);
        grid.AddChild(Heading("Centre", () => L.Panels.Settings.Notices.Centre), false);

        foreach (var category in Enum.GetValues<NotificationCategory>())
        {
            var label = KitText.Make(TextStyle.Body, () => NoticeRouting.Title(category));
            // The enum member name also prefixes both box names below, so a category X gives nodes
            // X, XToast and XCentre.
            label.Name = category.ToString();
            label.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            grid.AddChild(label, false);

            grid.AddChild(Box($"{category}Toast", category, () => L.Panels.Settings.Notices.Toast,
                settings => settings.NoticeToasts, (settings, set) => settings with { NoticeToasts = set }), false);
            grid.AddChild(Box($"{category}Centre", category, () => L.Panels.Settings.Notices.Centre,
                settings => settings.NoticeCentre, (settings, set) => settings with { NoticeCentre = set }), false);
        }

        matrix.AddChild(grid, false);

        AddChild(Hint("Later", () => L.Panels.Settings.Notices.Later));
    }

    /// <summary>A centred or leading column heading, in the Small label scale.</summary>
    private static Label Heading(string name, Func<UiText> text, bool expand = false)
    {
        var label = KitText.Make(TextStyle.Caption, text);
        label.Name = name;
        label.Uppercase = true;
        label.HorizontalAlignment = expand ? HorizontalAlignment.Left : HorizontalAlignment.Center;
        if (expand) { label.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill; }
        return label;
    }

    /// <summary>
    /// Builds one grid cell: `read` picks the column's CategorySet out of the settings and `write`
    /// returns settings with a new set for that column, so the same method serves both columns.
    /// </summary>
    private KitCheckbox Box(string name, NotificationCategory category, Func<Msg> column,
                            Func<ClientSettings, CategorySet> read,
                            Func<ClientSettings, CategorySet, ClientSettings> write)
    {
        var box = new KitCheckbox(() => default)
        {
            Name = name,

            // Centred in its cell: a cell claiming the available width would pull the grid apart.
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter,
        };

        // The accessible name joins the localized category title and column name, so cells that
        // look identical are told apart.
        KitBindings.BindLocale(box, localizer => box.AccessibilityName = localizer.Text(
            L.Panels.Settings.Notices.Cell(localizer.Text(NoticeRouting.Title(category)), localizer.Text(column()))));

        // The new set is built from the settings handed to Change, not from a copy taken here, so
        // flipping one cell leaves every other category in that column as it stands.
        box.Changed += () => Change(settings => write(settings, read(settings).With(category, box.ButtonPressed)));
        // SetPressedNoSignal sets the box from the stored set without emitting the button's
        // toggled signal.
        Follow(() => box.SetPressedNoSignal(read(Settings).Contains(category)));

        return box;
    }
}
