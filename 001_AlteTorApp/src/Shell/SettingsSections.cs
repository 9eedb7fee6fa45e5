using AlteTor.Localization;
using AlteTor.Workspace;

namespace AlteTor.App.Shell;

/// <summary>
/// The closed set of settings sections. The sidebar, the command chips and the
/// address validator all share this one vocabulary.
/// </summary>
public static class SettingsSections
{
    /// <summary>Language.</summary>
    public const string General = "general";
    /// <summary>Snapshot, size units, dates, clock, clocks, layout presets: the rendering choices.</summary>
    public const string Interface = "interface";
    /// <summary>UI scale and reduce motion.</summary>
    public const string Accessibility = "accessibility";
    /// <summary>Render resolution, frame cap, trails, spin: the scene's renderer.</summary>
    public const string Graphics = "graphics";
    /// <summary>Reserved shortcuts (the one shortcut convention), camera, pointer.</summary>
    public const string Controls = "controls";
    /// <summary>Notices: the server's announcements.</summary>
    public const string Notices = "notices";
    /// <summary>A login address is hidden by default; the choice is local and revealable.</summary>
    public const string Privacy = "privacy";
    /// <summary>The account's own data.</summary>
    public const string Account = "account";
    /// <summary>Names, version and runtimes.</summary>
    public const string About = "about";
    /// <summary>Help resources.</summary>
    public const string Help = "help";

    /// <summary>Whether a section has locally-defaultable settings to restore, so its command
    /// group offers Set to default.</summary>
    public static bool HasDefaults(string section) => section is General or Interface
        or Accessibility or Graphics or Controls or Notices or Privacy;

    /// <summary>The section's title, the one vocabulary the page body's heading and the
    /// sidebar's row both show.</summary>
    public static Msg Title(string section) => section switch
    {
        General => L.Panels.Settings.General,
        Interface => L.Panels.Settings.Interface.Title,
        Accessibility => L.Panels.Settings.Accessibility.Title,
        Graphics => L.Panels.Settings.Graphics.Title,
        Controls => L.Panels.Settings.Controls.Title,
        Notices => L.Panels.Settings.Notices.Title,
        Privacy => L.Panels.Settings.Privacy.Title,
        Account => L.Panels.Settings.Account.Title,
        About => L.Panels.Settings.AboutGame.Title,
        _ => throw new ArgumentOutOfRangeException(nameof(section), section, null)
    };

    /// <summary>The shared order: the sidebar's rows and the chips' groups read in it.</summary>
    public static IReadOnlyList<string> Ordered { get; } = [General, Interface, Accessibility,
        Graphics, Controls, Notices, Privacy, Account, About];

    /// <summary>The full set, for the address validator's membership test.</summary>
    public static IReadOnlySet<string> All { get; } = new HashSet<string>(Ordered, StringComparer.Ordinal);
}
