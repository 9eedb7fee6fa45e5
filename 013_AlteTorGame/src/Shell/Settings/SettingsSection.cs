/*
 * An abstract settings section that `Build` turns into a vertical list of controls. `Build` stores
 * the shell, adds a header with an uppercase accent caption and, if the section has defaults, a
 * restore button. It then lets the subclass `Compose` its controls and runs `Refresh` once.
 * `Switch` and `Select` send user edits through `Change` to the host and register, via `Follow`, a
 * refresher that copies the stored value back into the control. `Refresh` is subscribed to the
 * host's `SettingsChanged` through `NodeBindings`. Every helper reading `Shell` needs `Build` to
 * have run first.
 */
using System;
using System.Collections.Generic;
using AlteTor.App;
using AlteTor.App.Shell;
using AlteTor.App.Theming;
using AlteTor.Game.Kit;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using Godot;
namespace AlteTor.Game.Shell.Settings;
public abstract partial class SettingsSection : VBoxContainer
{
    /// <summary>
    /// Each refresher runs on every `Refresh`, in the order it was registered.
    /// </summary>
    private readonly List<Action> _refreshers = new();
    protected SettingsSection(string code)
    {
        Code = code;
    }
    public string Code { get; }
    public KitButton? RestoreButton { get; private set; }
    /// <summary>
    /// This is unset until `Build` assigns it, so `Settings`, `Change`, `SiteLink` and `Restore`
    /// rely on `Build` having run.
    /// </summary>
    protected ShellContext Shell { get; private set; } = null!;
    protected ClientSettings Settings => Shell.Host.Settings;
    protected abstract void Compose();
    public void Build(ShellContext shell)
    {
        ArgumentNullException.ThrowIfNull(shell);
        Shell = shell;
        Name = Code;
        MouseFilter = MouseFilterEnum.Pass;
        ThemeTypeVariation = Variations.GapLg;
        HBoxContainer header = new() { Name = "Header", MouseFilter = MouseFilterEnum.Pass, ThemeTypeVariation = Variations.GapSm };
        Label caption = KitText.Make(TextStyle.Label, () => SettingsSections.Title(Code));
        caption.Name = "Caption";
        caption.Uppercase = true;
        caption.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        caption.VerticalAlignment = VerticalAlignment.Center;
        caption.AddThemeColorOverride(ThemeItems.FontColor, GamePalette.Accent);
        header.AddChild(caption);
        if (SettingsSections.HasDefaults(Code))
        {
            RestoreButton = new KitButton(ButtonKind.Ghost, () => L.Panels.Settings.Restore, Icon.Undo)
            {
                Name = "Restore",
                Small = true,
                Hint = () => L.Panels.Settings.RestoreHint(10),
                DisabledReason = () => L.Panels.Settings.AtDefaults,
            };
            RestoreButton.Pressed += Restore;
            header.AddChild(RestoreButton);
        }
        AddChild(header);
        // `Compose` must come before `Refresh`, so the refreshers it registers through `Follow`
        // give the new controls their first values.
        Compose();
        Refresh();
        NodeBindings.Bind(
            this,
            () => { shell.Host.SettingsChanged += Refresh; },
            () => { shell.Host.SettingsChanged -= Refresh; });
    }
    /// <summary>Changes the preferences through the host.</summary>
    protected void Change(Func<ClientSettings, ClientSettings> change)
    {
        ArgumentNullException.ThrowIfNull(change);
        // The function gets the current settings and its result goes to the host; controls are not
        // set here, only by the refreshers in `Refresh`.
        Shell.Host.ChangeSettings(change(Settings));
    }
    /// <summary>Keeps a control looking at its preference whenever the settings change.</summary>
    protected void Follow(Action refresh)
    {
        ArgumentNullException.ThrowIfNull(refresh);
        _refreshers.Add(refresh);
    }
    protected KitSwitch Switch(string name, Func<UiText> label, Func<UiText> hint, Func<bool> read, Func<ClientSettings, bool, ClientSettings> write)
    {
        KitSwitch toggle = new(label) { Name = "Switch" };
        // The new value is read from the toggle when `Changed` fires, so the write gets the state
        // the user just chose.
        toggle.Changed += () => Change(settings => write(settings, toggle.ButtonPressed));
        // `SetPressedNoSignal` updates the toggle without raising its toggled signal, so a refresh
        // does not send the value back through `Change`.
        Follow(() => toggle.SetPressedNoSignal(read()));
        Add(name, new KitFormField(label, toggle, null, hint));
        return toggle;
    }
    protected KitSelect Select(string name, Func<UiText> label, IReadOnlyList<ChoiceOption> options, Func<string?> read, Func<ClientSettings, string, ClientSettings> write, Func<UiText>? hint = null)
    {
        KitSelect select = new(options) { Name = "Select" };
        select.Changed += () =>
        {
            string? key = select.Selected;
            // When nothing is selected, no setting is written.
            if (key is not null)
            {
                Change(settings => write(settings, key));
            }
        };
        // Whatever `read` returns, null included, is assigned to `Selected` as is.
        Follow(() => select.Selected = read());
        Add(name, new KitFormField(label, select, null, hint));
        return select;
    }
    protected Label Paragraph(string name, Func<UiText> text, bool secondary = false)
    {
        Label label = KitText.Make(TextStyle.Body, text, true);
        label.Name = name;
        if (secondary)
        {
            label.AddThemeColorOverride(ThemeItems.FontColor, GamePalette.TextSecondary);
        }
        AddChild(label);
        return label;
    }
    protected static Label Subheading(string name, Func<UiText> text)
    {
        Label label = KitText.Make(TextStyle.Heading, text);
        label.Name = name;
        return label;
    }
    protected static Label Hint(string name, Func<UiText> text)
    {
        Label label = KitText.Make(TextStyle.Body, text, true);
        label.Name = name;
        label.ThemeTypeVariation = Variations.TextHint;
        return label;
    }
    /// <summary>A link to a page on the site, in the viewer's language.</summary>
    protected KitLink SiteLink(string name, Func<UiText> text, Func<Uri, string, Uri> page)
    {
        ArgumentNullException.ThrowIfNull(page);
        // The URL is built from the API origin and the current locale now, then rebuilt on each
        // locale change below.
        KitLink link = Add(name, new KitLink(text, page(Shell.Host.Online.ApiOrigin, Shell.Localizer.Locale).AbsoluteUri));
        KitBindings.BindLocale(link, _ => link.Url = page(Shell.Host.Online.ApiOrigin, Shell.Localizer.Locale).AbsoluteUri);
        return link;
    }
    protected T Add<T>(string name, T control) where T : Control
    {
        ArgumentNullException.ThrowIfNull(control);
        control.Name = name;
        AddChild(control);
        return control;
    }
    private void Refresh()
    {
        foreach (Action refresh in _refreshers)
        {
            refresh();
        }
        if (RestoreButton is not null)
        {
            // The button is set `Off` whenever the stored settings for this section equal its
            // defaults.
            RestoreButton.Off = Settings.IsDefault(Code);
        }
    }
    private void Restore()
    {
        // The prior settings are kept so the undo action can put back just this section's values
        // with `Take`. That is applied to the settings current at undo time, so later edits to
        // other sections are kept. With no toast service, the restore still happens but no undo is
        // offered.
        ClientSettings before = Settings;
        Shell.Host.ChangeSettings(before.Restore(Code));
        Shell.Toasts?.Show(
            Shell.Text(L.Panels.Settings.Restored(Shell.Text(SettingsSections.Title(Code)))),
            Shell.Text(L.Shell.Undo),
            () => Shell.Host.ChangeSettings(Settings.Take(Code, before)));
    }
}
