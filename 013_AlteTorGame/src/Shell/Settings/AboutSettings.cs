/*
 * Builds the About section of Settings when Compose runs. It lays out a two-column grid of build
 * facts, two buttons that put text on the clipboard and show a toast, the release notes, site
 * links and a list of licensed works. Label text comes from lambdas rather than fixed strings. The
 * version and diagnostics strings are only built when a button is pressed, so each copy reflects
 * the state at that moment.
 */
using AlteTor.App;
using AlteTor.App.Diagnostics;
using AlteTor.App.Entry;
using AlteTor.App.Theming;
using AlteTor.Game.Kit;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using Godot;

namespace AlteTor.Game.Shell.Settings;

/// <summary>
/// Settings ▸ About: the running build's version, channel and build date; buttons that copy
/// the version line and a diagnostics report to the clipboard; the release notes for the
/// running version; links to the site; and the open-source works the game rests on.
/// </summary>
public partial class AboutSettings : SettingsSection
{
    public AboutSettings() : base("about")
    {
    }

    /// <summary>The button that copies the version line.</summary>
    public KitButton CopyVersion { get; private set; } = null!;

    /// <summary>The button that copies the diagnostics report.</summary>
    public KitButton CopyDiagnostics { get; private set; } = null!;

    /// <summary>
    /// Each entry becomes one caption label in the Licences group, and its name, stripped of dots
    /// and spaces, also becomes that label's node name.
    /// </summary>
    private static readonly (string Name, string Licence)[] Works =
    [
        ("Godot Engine", "MIT License"),
        (".NET", "MIT License"),
        ("Bouncy Castle", "MIT License"),
        ("Tmds.DBus", "MIT License"),
        ("Space Grotesk", "SIL Open Font License 1.1"),
        ("Space Mono", "SIL Open Font License 1.1"),
    ];

    /// <inheritdoc />
    protected override void Compose()
    {
        // With two columns, each Fact call fills exactly one row, so labels and values stay paired
        // only as long as every call adds both nodes. Pass lets mouse events also reach the parent
        // controls.
        GridContainer facts = Add<GridContainer>("Facts", new()
        {
            Columns = 2,
            MouseFilter = Control.MouseFilterEnum.Pass,
        });
        facts.ThemeTypeVariation = Variations.GridGap;

        Fact(facts, "Version", () => L.Panels.Settings.AboutGame.Version, () => L.App.Version(AppIdentity.Version));
        Fact(facts, "Channel", () => L.Panels.Settings.AboutGame.Channel, () => AppIdentity.ChannelName(AppIdentity.Channel));
        Fact(facts, "Built", () => L.Panels.Settings.AboutGame.Built, () => DiagnosticsReport.BuildDate("2026-10-26T07:29:30Z"));

        HFlowContainer copy = Add<HFlowContainer>("Copy", new() { MouseFilter = Control.MouseFilterEnum.Pass });
        copy.ThemeTypeVariation = Variations.FlowGap;

        CopyVersion = new KitButton(
            ButtonKind.Secondary,
            () => L.Panels.Settings.AboutGame.CopyVersion,
            null)
        {
            Name = "Version",
        };

        // The version line is built at press time from the identity values, not when the section
        // is composed.
        CopyVersion.Pressed += () => Copy(DiagnosticsReport.VersionLine(AppIdentity.Version, AppIdentity.Channel, AppIdentity.Commit, "2026-10-26T07:29:30Z"), L.Panels.Settings.AboutGame.CopiedVersion);
        copy.AddChild(CopyVersion);

        CopyDiagnostics = new KitButton(
            ButtonKind.Secondary,
            () => L.Panels.Settings.AboutGame.CopyDiagnostics,
            null)
        {
            Name = "Diagnostics",
        };

        // The report is gathered on each press from the host, this node's current window and the
        // stage, so it reflects their state at that moment.
        CopyDiagnostics.Pressed += () => Copy(GameDiagnostics.Report(Shell.Host, GetWindow(), Shell.Stage), L.Panels.Settings.AboutGame.CopiedDiagnostics);
        copy.AddChild(CopyDiagnostics);

        AddChild(Hint("DiagnosticsHint", () => L.Panels.Settings.AboutGame.DiagnosticsHint(500)));

        // What's new: the release notes the update client holds for the running version.
        VBoxContainer news = Add<VBoxContainer>("News", new() { MouseFilter = Control.MouseFilterEnum.Pass });
        news.ThemeTypeVariation = Variations.GapXs;

        Label newsHeading = KitText.Make(TextStyle.Heading, () => L.Panels.Settings.AboutGame.WhatsNew(AppIdentity.Version), false);
        newsHeading.Name = "Heading";
        news.AddChild(newsHeading);

        // The notes are fetched once per Compose and captured, so only the choice between them and
        // the no-news text is re-evaluated later; a null result shows the no-news text.
        string? notes = Shell.Host.Bootstrapper.NotesOf(AppIdentity.Version);

        Label newsNotes = KitText.Make(TextStyle.Caption, () => notes is null ? L.Panels.Settings.AboutGame.NoNews : UiText.Verbatim(notes), true);
        newsNotes.Name = "Notes";
        news.AddChild(newsNotes);

        SiteLink("Site", () => L.Panels.Settings.AboutGame.Site, SiteLinks.Home);
        SiteLink("Privacy", () => L.Panels.Settings.AboutGame.Privacy, SiteLinks.Privacy);
        SiteLink("SiteNews", () => L.Panels.Settings.AboutGame.News, SiteLinks.Devlog);
        SiteLink("SiteRoadmap", () => L.Panels.Settings.AboutGame.Roadmap, SiteLinks.Roadmap);
        SiteLink("Terms", () => L.Panels.Settings.AboutGame.Terms, SiteLinks.Terms);

        // LICENCES — the open-source works the game rests on.
        VBoxContainer licences = Add<VBoxContainer>("Licences", new() { MouseFilter = Control.MouseFilterEnum.Pass });
        licences.ThemeTypeVariation = Variations.GapXs;

        Label licencesHeading = KitText.Make(TextStyle.Heading, () => L.Panels.Settings.AboutGame.Licences, false);
        licencesHeading.Name = "Heading";
        licences.AddChild(licencesHeading);

        licences.AddChild(Hint("Intro", () => L.Panels.Settings.AboutGame.LicencesIntro));

        // Each foreach iteration gets its own name and licence variables, so every label's lambda
        // keeps its own pair.
        foreach ((string name, string licence) in Works)
        {
            Label work = KitText.Make(TextStyle.Caption, () => L.Panels.Settings.AboutGame.Licence(name, licence), true);
            // For example, ".NET" becomes "NET" and "Space Grotesk" becomes "SpaceGrotesk".
            work.Name = name.Replace(".", "", System.StringComparison.Ordinal).Replace(" ", "", System.StringComparison.Ordinal);
            licences.AddChild(work);
        }

        licences.AddChild(Hint("GodotParts", () => L.Panels.Settings.AboutGame.GodotParts));
        licences.AddChild(Hint("Icons", () => L.Panels.Settings.AboutGame.Icons));
    }

    /// <summary>
    /// Adds the heading-styled label first and the value second, which the two-column grid needs to
    /// place them side by side. The value expands to fill the remaining width of its row. Node
    /// names follow the pattern "VersionLabel" and "Version".
    /// </summary>
    private static void Fact(GridContainer grid, string name, System.Func<UiText> label, System.Func<UiText> value)
    {
        Label labelNode = KitText.Make(TextStyle.Heading, label, false);
        labelNode.Name = name + "Label";
        grid.AddChild(labelNode);

        Label valueNode = KitText.Make(TextStyle.Caption, value, false);
        valueNode.Name = name;
        valueNode.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        grid.AddChild(valueNode);
    }

    /// <summary>
    /// The clipboard is always set. The toast is shown only when the shell has a toast host, and
    /// Shell.Text resolves the message to display text.
    /// </summary>
    private void Copy(string text, Msg copied)
    {
        DisplayServer.ClipboardSet(text);
        Shell.Toasts?.Show(Shell.Text(copied));
    }
}
