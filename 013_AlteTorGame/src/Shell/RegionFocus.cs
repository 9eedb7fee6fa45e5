using System.Linq;

using AlteTor.Game.Kit;
using AlteTor.Game.Stage;
using AlteTor.Workspace;

using Godot;

namespace AlteTor.Game.Shell;

/// <summary>
/// F6 Keyboard Navigation: reads and moves the window's focused regions, shared
/// with the command palette, held aside from <see cref="StageShell"/>. At a window's
/// edge the cycle continues into the next visible window.
/// </summary>
public sealed class RegionFocus
{
    private readonly ShellContext _shell;
    private readonly StageHost _stage;
    private readonly WorkspaceView _workspace;
    private readonly StatusBar _statusBar;

    public RegionFocus(ShellContext shell, StageHost stage, WorkspaceView workspace, StatusBar statusBar)
    {
        _shell = shell;
        _stage = stage;
        _workspace = workspace;
        _statusBar = statusBar;
    }

    /// <summary>The palette's stage command, handed back to the stage that owns it.</summary>
    public event System.Action? StageReached;

    /// <summary>The region the window behind this cycle currently has focus in, or <c>null</c> when none is.</summary>
    public FocusRegion? Current
    {
        get
        {
            // The walk goes from the focus owner up its parents, so the innermost match wins. A
            // control focused inside a group reports that group.
            for (Node? node = _stage.GetViewport().GuiGetFocusOwner(); node != null; node = node.GetParent())
            {
                switch (node)
                {
                    case StageHost: return FocusRegion.Stage;
                    case GroupView group: return FocusRegion.OfGroup(group.GroupId);
                    case ZoneHandleView handle: return FocusRegion.Handle(handle.Side);
                    case FloatingChip chip: return FocusRegion.Chip(chip.GroupId);
                    case StatusBar: return FocusRegion.StatusBar;
                }
            }

            return null;
        }
    }

    /// <summary>The <see cref="UiActions.FocusNext"/>/<see cref="UiActions.FocusPrevious"/> cycle.</summary>
    public void Cycle(bool back)
    {
        // While a modal is open, cycling does nothing. A stage with no overlay cycles normally.
        if (KitOverlay.Find(_stage)?.ModalOpen != true)
        {
            var current = Current;
            // The cycle leaves this window only at the edge of its own order.
            if (FocusOrder.Wraps(_shell.Layout, current, back, stage: !_stage.Off))
            {
                var neighbour = NextWindow(back);
                if (neighbour != null)
                {
                    // The neighbour's order uses its own stage state. Going back enters at its
                    // last region, going forward at its first.
                    var order = FocusOrder.Of(neighbour.Layout, stage: !neighbour.Stage.Off);
                    _shell.Workspace.FocusWindow(neighbour.Window.Id);
                    // When the neighbour has no region focus, only the active window moves.
                    neighbour.Context.Regions?.Focus(back ? order[^1] : order[0]);
                    return;
                }
            }

            // With no other visible window, the cycle wraps within this one.
            Focus(FocusOrder.Next(_shell.Layout, current, back, stage: !_stage.Off));
        }
    }

    /// <summary>The visible window the cycle continues into at a window's edge, one way or the other.</summary>
    private StageShell? NextWindow(bool back)
    {
        var windows = _shell.Workspace.Windows;
        var index = -1;
        for (var i = 0; i < windows.Count; i++)
            if (windows[i].Id == _shell.Window.Id)
                index = i;

        for (var offset = 1; index >= 0 && offset < windows.Count; offset++)
        {
            // Adding Count - offset keeps the sum non-negative before the modulo. With 4 windows
            // at index 1, offset 1 gives 0 going back and 2 going forward. Offsets stop at Count -
            // 1, so this window itself is never picked.
            var model = windows[(index + (back ? windows.Count - offset : offset)) % windows.Count];
            var shell = _shell.Host.Windows.Shell(model.Id);
            // Hidden windows, such as pop-outs hidden while the main window is covered, are
            // skipped.
            if (shell != null && shell.GetWindow().Visible)
                return shell;
        }

        return null;
    }

    /// <summary>Hands keyboard focus to the named region; a region with no live node is no-op.</summary>
    public void Focus(FocusRegion region)
    {
        switch (region.Kind)
        {
            case FocusRegionKind.Stage:
                _stage.GrabFocus();
                StageReached?.Invoke();
                break;

            // If the group is unknown, no case matches and nothing happens.
            case FocusRegionKind.Group when region.Group is { } groupId && _workspace.Groups.TryGetValue(groupId, out var group):
                _shell.Layout.FocusGroup(groupId);
                // The focused tab's focusable control when it has one, the strip otherwise.
                ((group.ActivePanel is { } panel
                    ? KitOverlay.Focusable(panel).FirstOrDefault()
                    : null)
                 ?? group).GrabFocus();
                break;

            case FocusRegionKind.Handle when region.Side is { } side && _workspace.Handles.TryGetValue(side, out var handle):
                handle.GrabFocus();
                break;

            case FocusRegionKind.Chip when region.Group is { } groupId && _workspace.Chips.TryGetValue(groupId, out var chip):
                chip.GrabFocus();
                break;

            case FocusRegionKind.StatusBar:
                _statusBar.MenuButton.GrabFocus();
                break;
        }
    }
}
