/*
 * Builds a modal panel from a title, the caller's content and role-tagged buttons, laid out as a
 * header, a scrolling body and a footer ordered by DialogButtons. Open hands the dialog to the
 * owner's KitOverlay, sizes and centres it, then moves focus; Close and Cancel go back through
 * that overlay, and Cancel also raises Cancelled. While subscribed it re-lays out on window resize
 * and, deferred and coalesced, on content minimum-size changes; unsubscribing unhooks both, drops
 * the overlay and frees the node.
 */
using System;
using System.Linq;
using AlteTor.App;
using AlteTor.App.Kit;
using AlteTor.App.Theming;
using AlteTor.Game.Shell;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using Godot;

namespace AlteTor.Game.Kit;

/// <summary>A modal dialog: a titled column — header, scrolling body, and a footer of buttons.</summary>
/// <remarks>
/// The width is clamped between <see cref="MinWidth"/> and <see cref="MaxWidth"/> and the size is kept
/// <see cref="Margin"/> inside the window; the overlay's dismissal, the header close button and every
/// Cancel-roled button cancel. Dialogs that must be acted on pass <c>closable: false</c> to drop the
/// header close button.
/// </remarks>
public partial class KitDialog : PanelContainer
{
	public const float MaxWidth = 560;
	public const float MinWidth = 360;
	public const float Margin = 16;

	private readonly Func<UiText> _title;
	private readonly Label _titleLabel;
	private readonly ScrollContainer _body;
	private readonly HBoxContainer _footer;
	private readonly System.Collections.Generic.List<(KitButton Button, DialogRole Role)> _buttons;
	private KitOverlay? _overlay;
	private Viewport? _window;
	private bool _layoutQueued;

	public KitDialog()
		: this(() => default, new Control(), System.Array.Empty<(KitButton, DialogRole)>()) { }

	public KitDialog(
		Func<UiText> title,
		Control content,
		System.Collections.Generic.IEnumerable<(KitButton, DialogRole)> buttons,
		bool closable = true)
	{
		_title = title ?? throw new ArgumentNullException(nameof(title));
		ArgumentNullException.ThrowIfNull(content);
		ArgumentNullException.ThrowIfNull(buttons);
		// Copied once so the given order is kept for Cancel wiring and focus choice, independent
		// of the footer's display order.
		_buttons = [.. buttons];
		Name = "Dialog";
		ThemeTypeVariation = Variations.PanelDialog;
		MouseFilter = MouseFilterEnum.Stop;
		var column = new VBoxContainer { Name = "Column", ThemeTypeVariation = Variations.GapLg };
		var header = new HBoxContainer { Name = "Header", ThemeTypeVariation = Variations.GapSm };
		_titleLabel = KitText.Make(TextStyle.Title, title, wrap: true);
		_titleLabel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		header.AddChild(_titleLabel);
		if (closable)
		{
			CloseButton = new KitButton(ButtonKind.Icon, () => L.Common.Close, Icon.Close)
			{
				Name = "Close",
				SizeFlagsVertical = SizeFlags.ShrinkBegin,
			};
			CloseButton.Pressed += Cancel;
			header.AddChild(CloseButton);
		}
		column.AddChild(header);
		_body = new ScrollContainer
		{
			Name = "Body",
			HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
			FollowFocus = true,
			SizeFlagsVertical = SizeFlags.ExpandFill,
		};
		content.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		_body.AddChild(content);
		column.AddChild(_body);
		_footer = new HBoxContainer
		{
			Name = "Buttons",
			Alignment = BoxContainer.AlignmentMode.End,
			ThemeTypeVariation = Variations.GapSm,
		};
		// Footer order comes from DialogButtons.Order, so Buttons may list them differently from
		// the constructor.
		foreach (var button in DialogButtons.Order(_buttons.Select(pair => (pair.Button, pair.Role))))
			_footer.AddChild(button);
		// Cancel-roled buttons route through Cancel, which does nothing unless the dialog is open.
		foreach (var (button, _) in _buttons.Where(pair => pair.Role == DialogRole.Cancel))
			button.Pressed += Cancel;
		column.AddChild(_footer);
		AddChild(column);
		Content = content;
		// Re-resolved on each locale change because the title is a function, not a fixed string.
		this.BindLocale(localizer => this.AccessibilityName = _title().Resolve(localizer));
		NodeBindings.Bind(
			this,
			subscribe: () =>
			{
				_window = GetViewport();
				_window.SizeChanged += Layout;
				Content.MinimumSizeChanged += QueueLayout;
			},
			unsubscribe: () =>
			{
				if (_window is not null)
				{
					_window.SizeChanged -= Layout;
					_window = null;
				}

				Content.MinimumSizeChanged -= QueueLayout;
				_overlay = null;
				// The node is freed here, so the instance cannot be reopened after it
				// unsubscribes.
				QueueFree();
			});
	}

	public event Action? Cancelled;

	public Control Content { get; }
	/// <summary>
	/// Left unassigned when closable is false.
	/// </summary>
	public KitButton CloseButton { get; }
	public ScrollContainer Body => _body;

	public System.Collections.Generic.IReadOnlyList<KitButton> Buttons =>
		[.. _footer.GetChildren().OfType<KitButton>()];
	public bool IsOpen => _overlay is not null && _overlay.IsOpen(this);

	public void Open(Control owner)
	{
		ArgumentNullException.ThrowIfNull(owner);
		_overlay = KitOverlay.Of(owner);
		// Cancel is the overlay's dismissal callback, so dismissing the overlay raises Cancelled
		// too.
		_overlay.Show(this, OverlayKind.Modal, Cancel);
		// Layout returns early while the dialog is outside the tree.
		Layout();
		FirstFocus()?.GrabFocus();
	}

	public void Close()
	{
		if (IsOpen)
			_overlay!.Close(this);
	}

	public void Cancel()
	{
		// Guards repeat calls, so Cancelled fires at most once per open.
		if (!IsOpen)
			return;
		Close();
		Cancelled?.Invoke();
	}

	public void Layout()
	{
		if (!IsInsideTree())
			return;
		var viewport = GetViewportRect().Size;
		var area = viewport - new Vector2(Margin * 2, Margin * 2);
		var box = GetCombinedMinimumSize();
		var content = Content.GetCombinedMinimumSize();
		var panel = GetThemeStylebox(ThemeItems.Panel).GetMinimumSize();
		// The window area wins over MinWidth: at 1280 wide with box 300, content 400 and panel 24,
		// width is 424; a 320-wide window gives area 288, so width is 288.
		var width = Mathf.Min(Mathf.Clamp(Mathf.Max(box.X, content.X + panel.X), MinWidth, MaxWidth), area.X);
		// The content's full minimum height is added to the box's, then capped: box 120 plus
		// content 900 against a 720-high window (area 688) gives 688.
		var height = Mathf.Min(box.Y + content.Y, area.Y);
		Size = new Vector2(width, height);
		// Centred and floored to whole pixels: (1280 − 424) / 2 = 428.
		Position = ((viewport - Size) / 2).Floor();
	}

	private void QueueLayout()
	{
		// Several minimum-size changes before the deferred call run Layout only once.
		if (_layoutQueued)
			return;
		_layoutQueued = true;
		Callable.From(() =>
		{
			_layoutQueued = false;
			Layout();
		}).CallDeferred();
	}

	/// <summary>
	/// Picks the first text field, else the Cancel button (or close button) when DialogButtons says
	/// so, else any focusable content, else the primary button, else the last footer button or the
	/// close button.
	/// </summary>
	private Control? FirstFocus()
	{
		var fields = KitOverlay.Focusable(Content);
		var field = fields.FirstOrDefault(control => control is LineEdit or TextEdit);
		if (field is not null)
			return field;
		if (DialogButtons.FocusStartsOnCancel(_buttons.Select(pair => pair.Role)))
			return _buttons.FirstOrDefault(pair => pair.Role == DialogRole.Cancel).Button ?? CloseButton;
		var first = fields.FirstOrDefault();
		if (first is not null)
			return first;
		var confirm = _buttons.FirstOrDefault(pair => pair.Role == DialogRole.Primary).Button;
		if (confirm is not null)
			return confirm;
		return Buttons.LastOrDefault() ?? CloseButton;
	}
}
