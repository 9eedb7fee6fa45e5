/*
 * Keeps a glass plate holding a link chip beside the right edge of the HUD breadcrumb plate. It
 * re-places the plate whenever the breadcrumbs move or resize, the HUD's visibility changes, or
 * the chip's minimum size changes. The chip reads and writes this window's stage link through the
 * workspace. Workspace settings events refresh the chip only when they concern this shell's
 * window.
 */
using System;
using AlteTor.Game.Theme;
using AlteTor.Workspace;
using Godot;

namespace AlteTor.Game.Shell;

public partial class StageLinkMark : Control
{
    /// <summary>
    /// Horizontal space between the breadcrumb plate's right edge and the link plate.
    /// </summary>
    private const float Gap = 8;
    private readonly GlassSurface _plate = new();
    private ShellContext _shell = null!;
    private StageHud _hud = null!;

    public LinkChip Chip { get; } = new();
    public Control Plate => _plate;

    public void Build(ShellContext shell, StageHud hud)
    {
        ArgumentNullException.ThrowIfNull(shell);
        ArgumentNullException.ThrowIfNull(hud);
        _shell = shell;
        _hud = hud;
        Name = "StageLinkMark";
        SetAnchorsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Ignore;

        _plate.Name = "LinkPlate";
        _plate.Layer = App.Theming.SurfaceLayer.Hud;
        _plate.Cut = Corners.TopLeft | Corners.BottomRight;
        _plate.CutSize = 8;
        _plate.Border = GamePalette.LineStrong;
        _plate.MouseFilter = MouseFilterEnum.Ignore;
        AddChild(_plate);

        // The chip gets a getter for the window's current stage link and a setter that stores a
        // new link in the workspace under this window's id.
        Chip.Build(shell, () =>
            shell.Window.StageLink, link => shell.Workspace.SetStageLink(shell.Window.Id, link), true);
        _plate.AddChild(Chip);

        hud.BreadcrumbPlate.ItemRectChanged += Place;
        hud.VisibilityChanged += Place;
        Chip.MinimumSizeChanged += Place;
        NodeBindings.Bind(this,
            () => shell.Workspace.WindowSettingsChanged += OnWindowSettings,
            () => shell.Workspace.WindowSettingsChanged -= OnWindowSettings);
        // Deferred so that the first placement runs after the breadcrumb plate and chip have been
        // laid out, rather than with their sizes as they are during Build.
        Callable.From(Place).CallDeferred();
    }

    private void OnWindowSettings(WorkspaceWindow window)
    {
        // Settings events fire for any workspace window, so events for other windows are ignored.
        if (window == _shell.Window)
            Chip.Refresh();
    }

    /// <summary>The link chip hugs the right of the breadcrumbs.</summary>
    private void Place()
    {
        var crumbs = _hud.BreadcrumbPlate;
        // Follows the HUD's visibility so the mark hides with the breadcrumbs.
        Visible = _hud.Visible;
        var size = Chip.GetCombinedMinimumSize();
        Chip.Size = size;
        // The plate adds 12 px of width and at least 8 px of height to the chip, and is never
        // shorter than the breadcrumbs. For example, a 40x20 chip beside 32 px tall crumbs gives a
        // 52x32 plate.
        _plate.Size = new Vector2(size.X + 12, Math.Max(size.Y + 8, crumbs.Size.Y));
        // Centres the chip vertically with a 6 px left inset; in the 52x32 example the chip sits
        // at (6, 6).
        Chip.Position = new Vector2(6, (_plate.Size.Y - size.Y) / 2);
        _plate.Position = crumbs.Position + new Vector2(crumbs.Size.X + Gap, 0);
    }
}
