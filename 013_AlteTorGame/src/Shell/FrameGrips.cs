/*
 * Lets a floating group be resized by dragging its edges or its bottom-right corner. Build ties
 * the control to the shell and group, and must run before any input arrives. A left press records
 * the edges under the pointer and the group's starting bounds. Motion while pressed sends the drag
 * size to the layout against those bounds, and PutBack gives the drag a closure that restores
 * them. While inactive, it neither catches the pointer nor draws the grip.
 */
using AlteTor.Game.Theme;
using AlteTor.Localization;
using AlteTor.Workspace;
using Godot;

namespace AlteTor.Game.Shell;

/// <summary>
///     The edge frame a floating group is resized by, with a grip drawn in its
///     bottom-right corner.
/// </summary>
public partial class FrameGrips : Control {
	/// <summary>
	/// Border is the width of the edge band and Corner is the side of the corner square, both in
	/// pixels and both passed on to FloatingFrame.EdgesAt.
	/// </summary>
	public const float Border = 6;
	public const float Corner = 18;

	public bool Active {
		get => _active;
		set {
			_active = value;
			QueueRedraw();
		}
	}

	private ShellContext _shell;
	private GroupId _group;
	private FrameEdges _edges;
	private PressDrag _press;
	private LogicalRect _start;
	private bool _active;

	public void Build(ShellContext shell, GroupId group) {
		_shell = shell;
		_press = new PressDrag(shell.Drags, this);
		_group = group;
		Name = "Frame";
		SetAnchorsPreset(LayoutPreset.FullRect);
		MouseFilter = MouseFilterEnum.Stop;
		Resized += QueueRedraw;
	}

	/// <summary>
	///     Which edges the pointer is over - empty where it falls through to the
	///     group. The square in the bottom-right corner drags both measures
	///     before the frame's own edges are asked.
	/// </summary>
	public FrameEdges EdgesAt(Vector2 at) {
		if (!Active) {
			return FrameEdges.None;
		}

		// For a 200 by 100 frame, any point with X at least 182 and Y at least 82 grabs the
		// corner.
		if (at.X >= Size.X - Corner && at.Y >= Size.Y - Corner) {
			return FrameEdges.Right | FrameEdges.Bottom;
		}

		return FloatingFrame.EdgesAt(new LogicalPoint(at.X, at.Y), new LogicalSize(Size.X, Size.Y), Border, Corner);
	}

	public override bool _HasPoint(Vector2 point) {
		// Returning false where no edge lies under the point lets interior clicks reach the group
		// beneath.
		return new Rect2(Vector2.Zero, Size).HasPoint(point) && EdgesAt(point) != FrameEdges.None;
	}

	public override void _GuiInput(InputEvent @event) {
		switch (@event) {
			case InputEventMouseButton { ButtonIndex: MouseButton.Left } button when button.Pressed:
				_press.Press(button.GlobalPosition);
				_edges = EdgesAt(button.Position);
				// If the group no longer floats, the start bounds fall back to default.
				_start = _shell.Layout.FloatingOf(_group)?.Bounds ?? default;
#pragma warning disable CS0612
				GroupView.Holding(this)?.TakeFocus();
#pragma warning restore CS0612
				AcceptEvent();

				break;
			case InputEventMouseButton { ButtonIndex: MouseButton.Left }:
				_press.Release();
				AcceptEvent();

				break;
			case InputEventMouseButton { ButtonIndex: MouseButton.Right or MouseButton.Middle } pick when pick.Pressed:
#pragma warning disable CS0612
				GroupView.Holding(this)?.TakeFocus();
#pragma warning restore CS0612
				AcceptEvent();

				break;
			case InputEventMouseMotion motion when _press.Pressed:
				if (_press.Moved(motion, PutBack) is { } size) {
					// The edges and start bounds saved at the press decide which sides move.
					_shell.Layout.ResizeFloatingEdges(_group, _start, _edges, size.X, size.Y);
				}

				AcceptEvent();

				break;
			case InputEventMouseMotion motion:
				MouseDefaultCursorShape = ShapeOf(EdgesAt(motion.Position));

				break;
		}
	}

	public override void _Draw() {
		if (!Active) {
			return;
		}

		var at = Size - new Vector2(2, 2);
		var colour = GamePalette.TextMuted;

		DrawLine(new Vector2(at.X - 4, at.Y - 12), new Vector2(at.X - 12, at.Y - 4), colour, 1.5f, true);
		DrawLine(new Vector2(at.X - 4, at.Y - 7), new Vector2(at.X - 7, at.Y - 4), colour, 1.5f, true);
	}

	public void Translate() {
		TooltipText = _shell.Text(L.Floating.Resize);
	}

	private Action PutBack() {
		// The copy keeps this press's bounds even if a later press overwrites the field.
		var start = _start;

		return () => _shell.Layout.ResizeFloating(_group, start);
	}

	/// <summary>
	/// Any combination not listed, such as three edges, shows the plain arrow.
	/// </summary>
	private static CursorShape ShapeOf(FrameEdges edges) {
		return edges switch {
			FrameEdges.Left or FrameEdges.Right => CursorShape.Hsize,
			FrameEdges.Top or FrameEdges.Bottom => CursorShape.Vsize,
			FrameEdges.Left | FrameEdges.Top or FrameEdges.Right | FrameEdges.Bottom => CursorShape.Fdiagsize,
			FrameEdges.Right | FrameEdges.Top or FrameEdges.Left | FrameEdges.Bottom => CursorShape.Bdiagsize,
			_ => CursorShape.Arrow
		};
	}
}
