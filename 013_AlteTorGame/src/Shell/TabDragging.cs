/*
 * Turns one press, drag and release on a tab into a tab move in the workspace. Press records the
 * tab, its group and a screen point, then builds a TabDrag. Each Move sends the new screen point
 * and one drop map per window, front to back, to that TabDrag, and switches the tab's look when
 * dragging starts. Release asks the TabDrag for its drop and applies it. Tick scrolls a tab strip
 * while the target slot asks for scrolling. End and Cancel restore the tab and hide any preview;
 * Cancel is the callback given to the shell's drag registry.
 */
using System;
using System.Collections.Generic;
using AlteTor.App.Shell;
using AlteTor.Workspace;
using Godot;

namespace AlteTor.Game.Shell;

public sealed class TabDragging
{
	public const float ScrollSpeed = 480f;

	private const float DraggedOpacity = 0.45f;

	private readonly ShellContext _shell;

	private TabDrag? _drag;

	private TabView? _tab;

	private ScreenPoint _at;

	private DropPreview? _preview;

	/// <summary>
	/// False only when the display server reports the name Wayland, compared without case; Press
	/// passes the flag to each new TabDrag.
	/// </summary>
	public static bool AcrossWindows => !string.Equals(DisplayServer.GetName(), "Wayland", StringComparison.OrdinalIgnoreCase);

	public bool Dragging
	{
		get
		{
			TabDrag? drag = _drag;
			if (drag == null)
			{
				return false;
			}
			return drag.Dragging;
		}
	}

	public DropTarget? Target => _drag?.Target;

	public TabDragging(ShellContext shell)
	{
		ArgumentNullException.ThrowIfNull(shell, "shell");
		_shell = shell;
	}

	public void Press(TabView tab, Vector2 local)
	{
		ArgumentNullException.ThrowIfNull(tab, "tab");
		// Clears any earlier drag first, so a press that never got its release cannot leave a
		// faded tab or a visible preview behind.
		End();
		TabGroup tabGroup = _shell.Layout.GroupOf(tab.PanelId);
		// A tab with no group in this window's layout starts no drag; _drag stays null, so Move
		// and Release for it return false.
		if (tabGroup != null)
		{
			_tab = tab;
			_at = ScreenOf(tab, local);
			// The single-tab flag is true when the tab is alone in its group.
			_drag = new TabDrag(tab.PanelId, _shell.Window.Id, tabGroup.Id, tabGroup.Tabs.Count == 1, _at, tab.GetWindow().ContentScaleFactor, _shell.Layout.Rules, AcrossWindows);
		}
	}

	public bool Move(TabView tab, InputEventMouseMotion motion)
	{
		ArgumentNullException.ThrowIfNull(motion, "motion");
		// Motion from any tab other than the pressed one is ignored.
		if (_drag == null || _tab != tab)
		{
			return false;
		}
		// Bit 1 of the mask is the left button; if it is already up, the release was missed, so
		// the drag is ended without a drop.
		if (((long)motion.ButtonMask & 1L) == 0)
		{
			End();
			return false;
		}
		bool dragging = _drag.Dragging;
		_at = ScreenOf(tab, motion.Position);
		_drag.Move(_at, Windows());
		// Begin runs only on the step from not dragging to dragging, so the visual change is
		// applied once.
		if (!dragging && _drag.Dragging)
		{
			Begin(tab);
		}
		Show(_drag.Target);
		return _drag.Dragging;
	}

	public bool Release(TabView tab)
	{
		if (_drag == null || _tab != tab)
		{
			return false;
		}
		// Reads the result and the dragged tab before End, because End sets _drag to null.
		bool result = _drag.Dragging;
		PanelId dragged = _drag.Tab;
		DropTarget target = _drag.Drop();
		// Ends before applying, so the tab's look and the preview are reset before the layout
		// changes under them.
		End();
		if (target != null)
		{
			Apply(dragged, target);
		}
		return result;
	}

	public void Tick(double delta)
	{
		TabDrag? drag = _drag;
		if (drag == null || !drag.Dragging || drag.Target is not DropTarget.Slot slot || slot.Scroll == 0)
		{
			return;
		}
		StageShell? stageShell = _shell.Host.Windows.Shell(slot.InWindow);
		GroupView? groupView = stageShell?.Workspace.Groups.GetValueOrDefault(slot.Group);
		if (groupView == null)
		{
			return;
		}
		// Scroll of 1 with delta 0.016 s moves the strip by 480 × 0.016 = 7.68 px; the target is
		// then worked out again at the same point, since the strip moved under the pointer.
		groupView.Strip.ScrollBy((float)(slot.Scroll * ScrollSpeed * delta));
		_drag.Move(_at, Windows());
		Show(_drag.Target);
	}

	private void Apply(PanelId id, DropTarget target)
	{
		AlteTor.Workspace.WorkspaceModel workspace = _shell.Workspace;
		DropTarget.NewWindow newWindow = target as DropTarget.NewWindow;
		WindowId? windowId;
		TabPlace place;
		if (newWindow != null)
		{
			// The new window's bounds are fitted inside the usable screen area around the release
			// point.
			workspace.PopOut(id, newWindow.Bounds.Inside(ShellContext.UsableArea(_at)), ShellContext.OneScreen);
			return;
		}
		if (target == null || !target.Window.HasValue || target.Place == null)
		{
			return;
		}
		windowId = target.Window;
		WindowId window = windowId.GetValueOrDefault();
		place = target.Place;
		workspace.MoveTab(id, window, place);
		WindowLayout windowLayout = workspace.Window(window)?.Layout;
		if (windowLayout != null)
		{
			TabGroup tabGroup = windowLayout.GroupOf(id);
			if (tabGroup != null)
			{
				// Focuses whichever group now holds the moved tab in the target window.
				windowLayout.FocusGroup(tabGroup.Id);
			}
		}
	}

	private void Begin(TabView tab)
	{
		_shell.Drags.Begin(tab, Cancel);
		Color modulate = tab.Modulate;
		modulate.A = DraggedOpacity;
		tab.Modulate = modulate;
		tab.MouseDefaultCursorShape = Control.CursorShape.Drag;
	}

	private void Cancel()
	{
		_drag?.Cancel();
		Show(null);
		Restore();
	}

	private void End()
	{
		TabView tabView = _tab;
		if (tabView != null && GodotObject.IsInstanceValid(tabView))
		{
			_shell.Drags.End(tabView);
		}
		Show(null);
		Restore();
		// Restore runs before _tab is cleared, because Restore reads _tab.
		_drag = null;
		_tab = null;
	}

	private void Restore()
	{
		TabView tabView = _tab;
		if (tabView != null && GodotObject.IsInstanceValid(tabView))
		{
			Color modulate = tabView.Modulate;
			modulate.A = 1f;
			tabView.Modulate = modulate;
			tabView.MouseDefaultCursorShape = Control.CursorShape.Arrow;
		}
	}

	private void Show(DropTarget? target)
	{
		DropPreview preview;
		WindowId? windowId = target?.Window;
		if (!windowId.HasValue)
		{
			preview = null;
		}
		else
		{
			WindowId window = windowId.GetValueOrDefault();
			preview = _shell.Host.Windows.Shell(window)?.Drops;
		}
		// When the target moves to another window, that window's old preview is cleared;
		// IsInstanceValid skips a preview node that has already been freed.
		if (_preview != preview && _preview != null && GodotObject.IsInstanceValid(_preview))
		{
			_preview.Show(null);
		}
		_preview = preview;
		preview?.Show(target);
	}

	private List<DropWindow> Windows()
	{
		List<DropWindow> list = new List<DropWindow>();
		foreach (StageShell item in _shell.Host.Windows.FrontToBack())
		{
			list.Add(item.DropMap());
		}
		return list;
	}

	private static ScreenPoint ScreenOf(Control control, Vector2 local)
	{
		// Rounds to whole pixels, e.g. (10.6, 3.4) becomes (11, 3).
		Vector2 vector = control.GetScreenTransform() * local;
		return new ScreenPoint(Mathf.RoundToInt(vector.X), Mathf.RoundToInt(vector.Y));
	}
}
