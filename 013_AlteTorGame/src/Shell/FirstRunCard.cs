/*
 * Shows a modal first-run greeting over the whole window and lets the user pick a language before
 * continuing. Build must run once before Open, because it stores the shell context that the label
 * helpers and Arrange read, and it fills one column in the order its calls append children. Open
 * shows the card, lays it out and focuses Continue. Continue, the cancel action or the button hide
 * the card and raise Completed once for that opening. A locale change schedules a new layout,
 * because translated text can change the column's height.
 */
using AlteTor.App;
using AlteTor.App.Shell;
using AlteTor.App.Theming;
using AlteTor.Game.Identity;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using Godot;
using System;
using System.Collections.Generic;

namespace AlteTor.Game.Shell;

/// <summary>
///     <para>The first-run moment.<br />
///     It is a greeting, not a configuration form: the wordmark and the mark, one line of what the build is, and one
///     control — the language. Every other choice is available later.</para>
/// </summary>
public partial class FirstRunCard : Control
{
	/// <summary>
	/// Fixed outer width of the plate. Arrange centres the plate in the full-window control, and
	/// its height comes from the content.
	/// </summary>
	private const float CardWidth = 440f;
	private readonly GlassSurface _surface = new GlassSurface();
	private readonly VBoxContainer _column = new VBoxContainer();
	private readonly LanguageChoice _languages = new LanguageChoice();
	/// <summary>
	/// Assigned in Build. Centred, Continue and Arrange read it, so none of them may run before
	/// Build.
	/// </summary>
	private ShellContext _shell = null!;

	public event Action? Completed;

	public Button ContinueButton { get; private set; } = null!;
	public IReadOnlyDictionary<string, Button> LanguageButtons => _languages.LanguageButtons;
	public TextureRect Mark { get; private set; } = null!;

	/// <summary>The plate itself.</summary>
	public Control Card => _surface;

	public void Build(ShellContext shell)
	{
		_shell = shell;
		Name = "FirstRunCard";
		SetAnchorsPreset(LayoutPreset.FullRect);
		// Stop on a full-rect control, together with _GuiInput accepting every event, keeps input
		// from reaching anything under the card while it is shown.
		MouseFilter = MouseFilterEnum.Stop;
		FocusMode = FocusModeEnum.Click;
		Visible = false;

		var spec = shell.Spec;

		// The scrim ignores the mouse, so clicks pass through it to this control, where they are
		// accepted rather than reaching the stage.
		var scrim = new ColorRect
		{
			Name = "Scrim",
			Color = GamePalette.WithAlpha(GamePalette.Background, 0.55f),
			MouseFilter = MouseFilterEnum.Ignore,
		};
		scrim.SetAnchorsPreset(LayoutPreset.FullRect);
		AddChild(scrim);

		_surface.Name = "Card";
		_surface.Layer = SurfaceLayer.FloatingGroup;
		_surface.Cut = Corners.TopLeft | Corners.BottomRight;
		_surface.CutSize = 14f;
		_surface.Border = GamePalette.WithAlpha(GamePalette.Accent, 0.5f);
		AddChild(_surface);

		_column.Name = "Column";
		_column.Alignment = BoxContainer.AlignmentMode.Center;
		_column.AddThemeConstantOverride("separation", spec.Space(12));
		_column.MouseFilter = MouseFilterEnum.Pass;
		AddChild(_column);

		Mark = new TextureRect
		{
			Name = "Mark",
			Texture = Brand.Scalable("res://assets/brand/altetor-mark-dark.svg", 96),
			ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
			StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
			CustomMinimumSize = new Vector2(96f, 96f),
			SizeFlagsHorizontal = SizeFlags.ShrinkCenter,
			MouseFilter = MouseFilterEnum.Ignore,
		};
		_column.AddChild(Mark);

		// Centred and Wrapped append to _column when they are called, so the order of these calls
		// is the top-to-bottom order of the card.
		var wordmark = Centred(Variations.TextDisplay, () => L.App.Name);
		wordmark.Name = "Wordmark";
		wordmark.Uppercase = true;

		// Matches the content width that Arrange computes, so wrapped lines are sized for the
		// plate's inner width.
		float textWidth = CardWidth - spec.Space(24) * 2;
		var subtitle = Wrapped(Variations.TextBody, () => L.Auth.Login.Subtitle, textWidth);
		subtitle.AddThemeColorOverride("font_color", GamePalette.TextSecondary);

		var build = new HBoxContainer
		{
			Alignment = BoxContainer.AlignmentMode.Center,
			MouseFilter = MouseFilterEnum.Ignore,
		};
		build.AddThemeConstantOverride("separation", spec.Space(8));
		var version = new Label { ThemeTypeVariation = Variations.TextCaption };
		NodeBindings.BindText(version, shell.Localizer, () => L.App.Version("0.5.4"));
		build.AddChild(version);
		var channel = new Label { ThemeTypeVariation = Variations.TextCaption, Uppercase = true };
		NodeBindings.BindText(channel, shell.Localizer, () => AppIdentity.ChannelName(BuildChannel.Beta));
		build.AddChild(channel);
		_column.AddChild(build);

		_column.AddChild(new HSeparator { MouseFilter = MouseFilterEnum.Ignore });

		var prompt = Centred(Variations.TextLabel, () => L.FirstRun.ChooseLanguage);
		prompt.AddThemeColorOverride("font_color", GamePalette.Text);
		// The prompt label was appended just before this, so the language choice sits directly
		// under it.
		_languages.Build(shell, shell.Localizer.Shipped, BoxContainer.AlignmentMode.Center);
		_column.AddChild(_languages);

		// The label is not kept. It only needs to be appended between the languages and Continue.
		Wrapped(Variations.TextCaption, () => L.FirstRun.ChangeLater, textWidth);

		ContinueButton = new Button
		{
			Name = "Continue",
			ThemeTypeVariation = Variations.ButtonPrimary,
			CustomMinimumSize = new Vector2(200, spec.ControlHeight + 4),
			SizeFlagsHorizontal = SizeFlags.ShrinkCenter,
			MouseDefaultCursorShape = CursorShape.PointingHand,
		};
		NodeBindings.BindText(ContinueButton, shell.Localizer, () => L.FirstRun.Continue);
		ContinueButton.Pressed += Continue;
		_column.AddChild(ContinueButton);

		Resized += Arrange;

		NodeBindings.Bind(this,
			() => shell.Localizer.LocaleChanged += OnLocaleChanged,
			() => shell.Localizer.LocaleChanged -= OnLocaleChanged);
	}

	/// <summary>
	/// Arrange is called after Visible is set because Arrange does nothing while the card is
	/// hidden.
	/// </summary>
	public void Open()
	{
		Visible = true;
		Arrange();
		ContinueButton.GrabFocus();
	}

	public void Continue()
	{
		// Makes a second call harmless, for example a cancel press just after the button, so
		// Completed fires only once per Open.
		if (!Visible)
			return;
		Visible = false;
		_shell.Stage.GrabFocus();
		Completed?.Invoke();
	}

	public override void _GuiInput(InputEvent @event)
	{
		// Cancel is treated the same as Continue. Every event is accepted either way, which keeps
		// the card modal.
		if (@event.IsActionPressed("ui_cancel"))
			Continue();
		AcceptEvent();
	}

	/// <summary>
	/// Builds a centred label that word-wraps. Its minimum width makes the column's minimum height
	/// grow with the number of wrapped lines.
	/// </summary>
	private Label Wrapped(StringName variation, Func<Msg> message, float width)
	{
		var label = Centred(variation, message);
		label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		label.CustomMinimumSize = new Vector2(width, 0f);
		return label;
	}

	private Label Centred(StringName variation, Func<Msg> message)
	{
		var label = new Label
		{
			ThemeTypeVariation = variation,
			HorizontalAlignment = HorizontalAlignment.Center,
			MouseFilter = MouseFilterEnum.Ignore,
		};
		NodeBindings.BindText(label, _shell.Localizer, message);
		_column.AddChild(label);
		return label;
	}

	/// <summary>
	/// Deferred to idle time so the layout is measured after this locale change has updated the
	/// bound label text.
	/// </summary>
	private void OnLocaleChanged() => Callable.From(Arrange).CallDeferred();

	private void Arrange()
	{
		if (!Visible)
			return;
		int margin = _shell.Spec.Space(24);
		float width = CardWidth;
		float contentWidth = width - margin * 2;

		// The column is shrunk and then given the content width with zero height.
		// GetCombinedMinimumSize then reports the height that wrapped labels need at that width.
		_column.ResetSize();
		_column.Size = new Vector2(contentWidth, 0f);
		float contentHeight = _column.GetCombinedMinimumSize().Y;
		_column.Size = new Vector2(contentWidth, contentHeight);

		// If Space(24) gives 24, content is 392 wide. With a content height of 300 in a 1280×720
		// window, the plate is 440×348 at (420, 186), and the column starts at (444, 210).
		var size = new Vector2(width, contentHeight + margin * 2);
		var position = ((Size - size) / 2f).Round();
		_surface.Position = position;
		_surface.Size = size;
		_column.Position = position + new Vector2(margin, margin);
	}
}
