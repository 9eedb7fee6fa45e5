/*
 * Lists the shortcut reference as captioned groups (Stage, Panels, General), each built from rows
 * that pair a description with key caps and gesture hints. Key caps come from the player's current
 * bindings through Shell.Shortcuts, and gestures are fixed localized phrases. Compose fills Body
 * once, then subscribes Refill to the host's ShortcutsChanged for as long as the bind lasts.
 * Refill clears Body and runs Fill again, so the list always matches the current bindings. Rows
 * drop empty bindings, and a row with nothing left reads as unbound.
 */
using System;
using System.Linq;
using AlteTor.App.Shell;
using AlteTor.Game.Kit;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using Godot;
using V = AlteTor.Game.Theme.Variations;

namespace AlteTor.Game.Shell.Panels;

public partial class ShortcutsPanel : PanelView
{
	protected override void Compose()
	{
		Fill();

		// The keys are the player's: the panel redoes itself when they change them.
		this.Bind(() => Shell.Host.ShortcutsChanged += Refill, () => Shell.Host.ShortcutsChanged -= Refill);
	}

	private void Refill()
	{
		// RemoveChild detaches each node at once, while QueueFree only deletes it later, so Fill
		// appends to an already empty Body instead of after the old rows.
		foreach (var child in Body.GetChildren(false))
		{
			Body.RemoveChild(child);
			child.QueueFree();
		}

		Fill();
	}

	private void Fill()
	{
		Section(() => L.Panels.Shortcuts.Stage);
		// Orbit shows the turn keys when CameraKeys.Turn returns a value, and the arrow-keys hint
		// otherwise.
		Row(L.Panels.Shortcuts.Orbit, Gesture(() => L.Panels.Shortcuts.Drag),
			CameraKeys.Turn(Shell.Shortcuts) is { } turn ? Key(turn) : Gesture(() => L.Panels.Shortcuts.Arrows));
		Row(L.Panels.Shortcuts.Pan, Gesture(() => L.Panels.Shortcuts.RightDrag),
			Gesture(() => L.Panels.Shortcuts.ShiftDrag), Key(CameraKeys.Move(Shell.Shortcuts)));
		var zoom = new System.Collections.Generic.List<Control> { Gesture(() => L.Panels.Shortcuts.Wheel) };
		// Zoom lists the wheel gesture, then at most two zoom-in and two zoom-out Stage labels. If
		// zoom in has labels "A", "" and "B", only "A" shows: the limit counts the empty label,
		// which is then dropped.
		zoom.AddRange(Keys(ShellAction.ZoomIn, 2));
		zoom.AddRange(Keys(ShellAction.ZoomOut, 2));
		Row(L.Panels.Shortcuts.Zoom, zoom.ToArray());
		Row(L.Panels.Shortcuts.Select, Gesture(() => L.Panels.Shortcuts.Click));
		// The hint is chosen as Cmd-click when the shortcut set reports Mac, and Ctrl-click
		// otherwise.
		Row(L.Panels.Shortcuts.ToggleSelection,
			Gesture(() => Shell.Shortcuts.Mac ? L.Panels.Shortcuts.CmdClick : L.Panels.Shortcuts.CtrlClick));
		Row(L.Panels.Shortcuts.ObjectMenu, Gesture(() => L.Panels.Shortcuts.RightClick));
		Row(L.Panels.Shortcuts.OpenNew, Key(Shell.Shortcuts.Label(ShellAction.OpenInNewTab, ShortcutScope.Stage)), Key(Shell.Shortcuts.Label(ShellAction.OpenInNewWindow, ShortcutScope.Stage)));
		Row(L.Panels.Shortcuts.Fly, Gesture(() => L.Panels.Shortcuts.DoubleClick), Key(Shell.Shortcuts.Label(ShellAction.FlyToSelection, ShortcutScope.Stage)));
		Row(L.Panels.Shortcuts.Overview, Key(Shell.Shortcuts.Label(ShellAction.Overview, ShortcutScope.Stage)));
		Row(L.Panels.Shortcuts.Frame, Key(Shell.Shortcuts.Label(ShellAction.FrameSelection, ShortcutScope.Stage)));
		Row(L.Panels.Shortcuts.LevelUp, Key(Shell.Shortcuts.Label(ShellAction.LevelUp, ShortcutScope.Stage)));
		Row(L.Stage.GalaxyLevel.TopDown, Key(Shell.Shortcuts.Label(ShellAction.TopDownView, ShortcutScope.Stage)));
		Row(L.Panels.Shortcuts.Back, Key(Shell.Shortcuts.Label(ShellAction.CameraBack, ShortcutScope.Stage)), Gesture(() => L.Panels.Shortcuts.MouseBack));
		Row(L.Panels.Shortcuts.Forward, Key(Shell.Shortcuts.Label(ShellAction.CameraForward, ShortcutScope.Stage)), Gesture(() => L.Panels.Shortcuts.MouseForward));
		// Collapse is listed under both its Stage and Window bindings.
		Row(L.Panels.Shortcuts.Collapse, Key(Shell.Shortcuts.Label(ShellAction.CollapseAll, ShortcutScope.Stage)), Key(Shell.Shortcuts.Label(ShellAction.CollapseAll, ShortcutScope.Window)));

		Section(() => L.Panels.Shortcuts.Panels);
		Row(L.Panels.Shortcuts.Close, Key(Shell.Shortcuts.Label(ShellAction.CloseTab, ShortcutScope.Window)), Gesture(() => L.Panels.Shortcuts.MiddleClick));
		Row(L.Panels.Shortcuts.Reopen, Key(Shell.Shortcuts.Label(ShellAction.ReopenClosed, ShortcutScope.Window)));
		Row(L.Panels.Shortcuts.Next, Key(Shell.Shortcuts.Label(ShellAction.NextTab, ShortcutScope.Window)), Key(Shell.Shortcuts.Label(ShellAction.PreviousTab, ShortcutScope.Window)));
		Row(L.Panels.Shortcuts.Recent, Key(Shell.Shortcuts.Label(ShellAction.RecentTab, ShortcutScope.Window)));
		Row(L.Panels.Shortcuts.MoveTab, Key(Shell.Shortcuts.Label(ShellAction.MoveTabRight, ShortcutScope.Window)), Key(Shell.Shortcuts.Label(ShellAction.MoveTabLeft, ShortcutScope.Window)));
		Row(L.Panels.Shortcuts.DragTab, Gesture(() => L.Panels.Shortcuts.DragATab));
		Row(L.Panels.Shortcuts.TabMenu, Key(Shell.Shortcuts.Label(ShellAction.TabMenu, ShortcutScope.Window)));
		Row(L.Panels.Shortcuts.Maximize, Gesture(() => L.Panels.Shortcuts.DoubleClickTab), Key(Shell.Shortcuts.Label(ShellAction.ToggleMaximize, ShortcutScope.Window)));
		Row(L.Panels.Shortcuts.Escape, Key(Shell.Shortcuts.Label(ShellAction.Escape, ShortcutScope.Window)));
		Row(L.Panels.Shortcuts.Regions, Key(Shell.Shortcuts.Label(ShellAction.NextRegion, ShortcutScope.Window)), Key(Shell.Shortcuts.Label(ShellAction.PreviousRegion, ShortcutScope.Window)));

		Section(() => L.Panels.Shortcuts.General);
		Row(L.Panels.Shortcuts.Palette, Key(Shell.Shortcuts.Label(ShellAction.OpenPalette, ShortcutScope.Window)));
		Row(L.Panels.Shortcuts.Settings, Key(Shell.Shortcuts.Label(ShellAction.OpenSettings, ShortcutScope.Window)));
		Row(L.Panels.Shortcuts.Fullscreen, Key(Shell.Shortcuts.Label(ShellAction.ToggleFullscreen, ShortcutScope.Window)));
	}

	private void Section(Func<Msg> title)
	{
		// Group captions are uppercase caption text in the accent color, added straight into Body
		// between the rows.
		var label = Text(title, V.TextCaption);
		label.Uppercase = true;
		label.AddThemeColorOverride("font_color", GamePalette.Accent);
		Body.AddChild(label);
	}

	private void Row(Msg description, params Control[] keys)
	{
		// Caps are right-aligned and wrap under the description when space runs out. The
		// description expands to fill, with a minimum width of 112 so it never collapses to
		// nothing.
		var row = new HFlowContainer { MouseFilter = MouseFilterEnum.Pass };
		row.Alignment = FlowContainer.AlignmentMode.End;
		row.ThemeTypeVariation = V.FlowGapXs;

		var label = Text(() => description, V.TextBody, wrap: true);
		label.SizeFlagsHorizontal = SizeFlags.Fill | SizeFlags.Expand;
		label.SizeFlagsVertical = SizeFlags.ShrinkCenter;
		label.CustomMinimumSize = new Vector2(112, 0);
		label.AddThemeColorOverride("font_color", GamePalette.TextSecondary);
		row.AddChild(label);

		// OfType<Control> drops the nulls that Key returns for empty labels. For example,
		// Row(desc, null, null) ends up with a single Unbound hint.
		var caps = keys.OfType<Control>().ToList();
		if (caps.Count == 0)
			caps.Add(Gesture(() => L.Panels.Shortcuts.Unbound));
		foreach (var cap in caps)
		{
			cap.SizeFlagsVertical = SizeFlags.ShrinkCenter;
			row.AddChild(cap);
		}

		Body.AddChild(row);
	}

	// A live key; an empty label leaves no cap at all.
	private static KitKbd? Key(string text) => text.Length > 0
		? new KitKbd(() => UiText.Verbatim(text))
		: null;

	/// <summary>
	/// Take is applied before Select, so empty labels count toward the limit and are only filtered
	/// out after it.
	/// </summary>
	private System.Collections.Generic.IEnumerable<Control> Keys(ShellAction action, int count) =>
		Shell.Shortcuts.Labels(action, ShortcutScope.Stage).Take(count).Select(Key).OfType<Control>();

	/// <summary>
	/// Gestures always yield a cap, unlike Key. The message delegate is passed on to be read by
	/// KitKbd rather than read once here.
	/// </summary>
	private static KitKbd Gesture(Func<Msg> text) => new(() => text());
}
