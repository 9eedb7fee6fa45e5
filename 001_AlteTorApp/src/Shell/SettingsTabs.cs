using AlteTor.Workspace;

namespace AlteTor.App.Shell;

/// <summary>
/// Surfacing the single settings tab: a shortcut or route that opens settings
/// re-targets the existing settings tab instead of adding a second one. When no settings tab
/// is open yet, a new one opens.
/// <para>This is window-scoped: it scans only the given window's own groups.</para>
/// </summary>
public static class SettingsTabs
{
    /// <summary>Surface the settings tab on <paramref name="section"/>: an open
    /// settings tab, whichever group holds it, is navigated to the section's address;
    /// otherwise the settings address opens in a new tab. The landing section rides in the
    /// address.</summary>
    /// <exception cref="ArgumentNullException">When <paramref name="layout"/> is null.</exception>
    public static void Show(WindowLayout layout, string section)
    {
        ArgumentNullException.ThrowIfNull(layout);
        var address = PanelCatalog.SettingsAddress(section);
        // Groups are scanned in order, then each group's tabs, and the first match wins.
        // IsSettings needs an available address, so a settings tab whose section KindOf rejects is
        // passed over.
        var open = layout.Groups.SelectMany(group => group.Tabs)
            .FirstOrDefault(tab => PanelCatalog.IsSettings(tab.Address));
        if (open is null)
        {
            layout.Open(address);
        }
        else
        {
            layout.Navigate(open.Id, address);
        }
    }
}
