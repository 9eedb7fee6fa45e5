using AlteTor.App.Entry;
using AlteTor.Workspace;

namespace AlteTor.App.CommandPalette;

/// <summary>The palette's actions the desktop implements from its own state.</summary>
public interface IPaletteCommands
{
    /// <summary>Run a shell action.</summary>
    void Run(AlteTor.App.Shell.ShellAction action);

    /// <summary>Show a setting in Settings.</summary>
    void ShowSetting(string section, string control);

    /// <summary>Move a panel to a new window.</summary>
    void MoveToNewWindow(PanelId id);

    /// <summary>Apply a layout preset.</summary>
    void ApplyPreset(LayoutPreset preset);

    /// <summary>Open the website at the page.</summary>
    void OpenSite(SitePage page);
}
