/*
 * Closed set of record cases for a palette entry's target: a shell action, opening or focusing a
 * panel, a layout preset, a site page, a settings control, or nothing.
 */
using AlteTor.App.Entry;
using AlteTor.App.Shell;
using AlteTor.Workspace;

namespace AlteTor.App.CommandPalette;

public abstract record PaletteTarget
{
    /// <summary>
    /// Private, so only the nested records can derive and outside code cannot add cases.
    /// </summary>
    private PaletteTarget()
    {
    }

    public sealed record Run(ShellAction Action) : PaletteTarget;

    public sealed record Open(PanelAddress Address) : PaletteTarget;

    public sealed record Focus(PanelId Tab, PanelAddress Address) : PaletteTarget;

    public sealed record Layout(LayoutPreset Preset) : PaletteTarget;

    public sealed record Site(SitePage Page) : PaletteTarget;

    public sealed record Setting(string Section, string Control) : PaletteTarget;

    public sealed record Nothing : PaletteTarget;
}
