/*
 * Draws and handles a small clickable chip that stands in for a collapsed floating tab group.
 * Build sets its fixed layout and wires hover, focus and locale updates. Sync points it at the
 * group's active panel, which sets the icon and title. A click handled through ReleaseClick asks
 * the layout to expand the group again. _Draw paints a chamfered plate whose outline grows
 * stronger on hover or focus.
 */
using AlteTor.App;
using AlteTor.App.Shell;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using AlteTor.Workspace;
using Godot;

namespace AlteTor.Game.Shell;

/// <summary>
///     <para>What is left in the window when a floating group is collapsed.<br />
///     It names the group's active panel and is focusable and clickable, so a click opens the group again.<br />
///     Hovering names what it will do.</para>
/// </summary>
public partial class FloatingChip : Control
{
	private readonly TextureRect _icon = new TextureRect();
	private readonly Label _title = new Label();
	private readonly ReleaseClick _click = new ReleaseClick();
	private ShellContext _shell = null!;
	private bool _hover;
	/// <summary>
	/// Stays null until Sync sees an active panel. While it is null, only the tooltip is set and
	/// the icon and title stay unchanged.
	/// </summary>
	private PanelAddress? _address;

	public GroupId GroupId { get; private set; }

	public void Build(ShellContext shell, GroupId id)
	{
		_shell = shell;
		GroupId = id;
		Name = $"Chip {id}";
		MouseFilter = MouseFilterEnum.Stop;
		FocusMode = FocusModeEnum.All;
		MouseDefaultCursorShape = CursorShape.PointingHand;
		// The outline in _Draw depends on focus, so focus changes must trigger a redraw.
		FocusEntered += QueueRedraw;
		FocusExited += QueueRedraw;
		Size = new Vector2(200f, 32f);

		_icon.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
		_icon.StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered;
		_icon.SelfModulate = GamePalette.Accent;
		// A 16×16 icon at y 8 is vertically centred in the 32-high chip. The title runs from x 32
		// to 192, inside the 200-wide chip, and is trimmed with an ellipsis.
		_icon.Position = new Vector2(10f, 8f);
		_icon.Size = new Vector2(16f, 16f);
		_icon.MouseFilter = MouseFilterEnum.Ignore;
		AddChild(_icon);

		_title.ThemeTypeVariation = Variations.TextLabel;
		_title.Position = new Vector2(32f, 0f);
		_title.Size = new Vector2(160f, 32f);
		_title.VerticalAlignment = VerticalAlignment.Center;
		_title.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
		_title.ClipText = true;
		_title.MouseFilter = MouseFilterEnum.Ignore;
		AddChild(_title);

		MouseEntered += () => { _hover = true; QueueRedraw(); };
		MouseExited += () => { _hover = false; QueueRedraw(); };
		NodeBindings.Bind(this,
			() => shell.Localizer.LocaleChanged += Translate,
			() => shell.Localizer.LocaleChanged -= Translate);
	}

	/// <summary>Follow whichever panel is active in the group, since what is shown may have been moved or swapped.</summary>
	public void Sync(TabGroup group)
	{
		// If the group has no active panel, the address is cleared and Translate leaves the
		// previous icon and title in place.
		_address = group.Active?.Address;
		if (_address is not null)
			_icon.Texture = Icons.Get(Icons.For(PanelCatalog.KindOf(_address).Icon), 16);
		Translate();
	}

	public override void _GuiInput(InputEvent @event)
	{
		// The event is accepted only when ReleaseClick reports it handled. Other input keeps
		// propagating.
		if (_click.Handle(this, @event, () => _shell.Layout.SetFloatingCollapsed(GroupId, false)))
			AcceptEvent();
	}

	public override void _Draw()
	{
		var points = Chamfer.Shape(Size, Corners.TopLeft | Corners.BottomRight, 8f);
		DrawColoredPolygon(points, GamePalette.WithAlpha(GamePalette.SurfaceOverStage, 0.96f));
		// The outline repeats the first point at the end so the polyline closes the shape.
		var outline = new Vector2[points.Length + 1];
		points.CopyTo(outline, 0);
		outline[^1] = points[0];
		// Hover or focus shows the full accent colour, otherwise half alpha. Only focus thickens
		// the line to 2 px.
		bool attention = _hover || HasFocus();
		DrawPolyline(outline,
			attention ? GamePalette.Accent : GamePalette.WithAlpha(GamePalette.Accent, 0.5f),
			HasFocus() ? 2f : 1f, antialiased: true);
	}

	private void Translate()
	{
		if (_address is not null)
			_title.Text = _shell.Text(PanelCatalog.Title(_address));
		TooltipText = _shell.Text(L.Floating.Show);
	}
}
