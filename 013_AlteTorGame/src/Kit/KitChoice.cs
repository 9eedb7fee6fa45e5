using AlteTor.Api;
using AlteTor.Game.Shell;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using Godot;
using System;
namespace AlteTor.Game.Kit;

/// <summary>
/// The visual half of the choosing controls, shared so each of them does not repeat it.
/// </summary>
internal static class ChoiceLook
{
	/// <summary>
	/// The checked marks of a check box. The switch list adds the mirrored pair; the LTR half
	/// comes first so the index that picked the icon maps onto its right-to-left twin.
	/// </summary>
	private static readonly (StringName Icon, bool Checked)[] CheckIcons =
	[
		(ThemeItems.Checked, true),
		(ThemeItems.Unchecked, false)
	];

	private static readonly (StringName Icon, bool Checked)[] SwitchIcons =
	[
		(ThemeItems.Checked, true),
		(ThemeItems.Unchecked, false),
		(ThemeItems.CheckedMirrored, true),
		(ThemeItems.UncheckedMirrored, false)
	];

	/// <summary>
	/// Shows or clears a control's invalid render — swaps each of its checked marks for its
	/// red sibling.
	/// </summary>
	public static void Invalid(Button box, bool invalid, bool isSwitch)
	{
		Color color = box.GetThemeColor(ThemeKeys.Negative, ThemeKeys.Palette);
		// A switch replaces all four marks, mirrored ones included, so a right-to-left layout
		// turns red too.
		foreach ((StringName icon, bool isChecked) in isSwitch ? SwitchIcons : CheckIcons)
		{
			// Clearing drops every override, so the theme's own marks return. The colour read
			// above goes unused on this path.
			if (!invalid)
			{
				box.RemoveThemeIconOverride(icon);
				continue;
			}
			box.AddThemeIconOverride(icon, Marks.Get(
				isSwitch ? (isChecked ? Mark.SwitchOn : Mark.SwitchOff)
				         : isChecked ? Mark.CheckboxOn : Mark.CheckboxOff,
				MarkState.Error, color));
		}
	}

	/// <summary>
	/// Drops a choosing control that cannot be chosen: its box stops taking the click, so a
	/// disabled check no longer pretends to toggle.
	/// </summary>
	public static void Disable(BaseButton button, bool off)
	{
		button.Disabled = off;
		button.MouseDefaultCursorShape = off
			? Control.CursorShape.Forbidden : Control.CursorShape.PointingHand;
	}
}
/// <summary>
/// One choice on a row of choosing controls — the stable key it reports and the label it shows.
/// </summary>
public sealed record ChoiceOption(string Key, Func<UiText> Label);
/// <summary>
/// The contract every field shares: a control you write a value with, see shown, read back,
/// and hear say it changed.
/// </summary>
public interface IKitField
{
	/// <summary>
	/// The control the field takes focus on.
	/// </summary>
	Control FocusTarget { get; }

	/// <summary>
	/// The field's value in its stored shape. <see langword="null"/> means the field offers no
	/// value.
	/// </summary>
	string? Value { get; }

	/// <summary>
	/// Raised when the field's <see cref="Value"/> changes.
	/// </summary>
	event Action Changed;

	/// <summary>
	/// Raised when the field loses the user's attention.
	/// </summary>
	event Action Left;

	/// <summary>
	/// Paints or clears the invalid state. Rendering only: whether the value is valid stays
	/// with the owner.
	/// </summary>
	void ShowInvalid(bool invalid);

	/// <summary>
	/// Raised when the field's value is submitted.
	/// </summary>
	event Action Submitted;

	/// <summary>
	/// Sets the field's label and description.
	/// </summary>
	void Describe(string label, string description);

	/// <summary>
	/// Whether the field is switched off.
	/// </summary>
	bool Off { get; set; }

	/// <summary>
	/// Why nothing can be chosen or entered right now. <see langword="null"/> resumes the
	/// field's own rule (<see cref="OwnHint"/>).
	/// </summary>
	Func<UiText>? DisabledReason { get; set; }

	/// <summary>This field's own reason to be dead, already resolved.</summary>
	Func<UiText>? OwnHint { get; }

	/// <summary>
	/// The message the field currently reports as its error, or <see langword="null"/> while
	/// it offers none.
	/// </summary>
	Msg? OwnError();

	/// <summary>
	/// <see langword="true"/> where the field draws its own label, as a checkbox's is drawn
	/// beside its glyph. <see langword="false"/> by default.
	/// </summary>
	bool CarriesItsLabel => false;
}
/// <summary>
/// A small rounded label that shows a short text or a count.
/// </summary>
public partial class KitBadge : PanelContainer
{
	private readonly Label _label = new()
	{
		ThemeTypeVariation = Variations.TextBadge,
		HorizontalAlignment = HorizontalAlignment.Center
	};
	private Func<UiText> _text;
	/// <summary>
	/// A badge showing <paramref name="text"/>, redrawn whenever the language changes.
	/// </summary>
	public KitBadge(Func<UiText> text)
	{
		_text = text ?? throw new ArgumentNullException(nameof(text));
		ThemeTypeVariation = Variations.Badge;
		// Both the badge and its label ignore the mouse, so a badge laid over a control never
		// takes its clicks.
		MouseFilter = MouseFilterEnum.Ignore;
		SizeFlagsVertical = SizeFlags.ShrinkCenter;
		_label.MouseFilter = MouseFilterEnum.Ignore;
		AddChild(_label);
		// The localizer passed in is ignored. Refresh asks the host itself and quits while off the
		// tree.
		this.BindLocale(_ => Refresh());
	}
	public KitBadge() : this(() => default)
	{
	}
	/// <summary>The badge's own label — empty until one is set.</summary>
	public string Shown => _label.Text;
	/// <summary>
	/// A badge that counts, capped at <c>99</c>: up to <c>99</c> shown whole, <c>99+</c> past
	/// it. The count is read at draw time, in the host's number format.
	/// </summary>
	public static KitBadge Count(Func<int> count)
	{
		ArgumentNullException.ThrowIfNull(count);
		// Declared before assignment so the text delegate can name its own badge. The delegate
		// runs only from Refresh, which needs the badge in the tree, so the variable is always set
		// by then.
		KitBadge? badge = null;
		badge = new KitBadge(() =>
		{
			// The host's, not the system's — an app runs in the language its
			// user chose.
			NumberFormat numbers = AppHost.Of(badge!).Localizer.Language.Numbers;
			int value = count();
			// Anything at or under 99 is shown whole, including zero and negative counts. A count
			// of 120 shows the More wording built around 99.
			return value <= 99
				? UiText.Verbatim(numbers.Decimal(value, 3))
				: L.Kit.Badge.More(numbers.Decimal(99, 3));
		});
		return badge;
	}
	/// <summary>
	/// Redraws the badge's text while it is in the tree.
	/// </summary>
	public void Refresh()
	{
		// Off SceneTree has no host to ask, and the next add redraws it anyway.
		if (!IsInsideTree())
			return;
		_label.Text = _text().Resolve(AppHost.Of(this).Localizer);
	}
}
/// <summary>
/// The shell's message surface: a <see cref="PanelContainer"/> with an icon, a wrapping
/// message, an optional secondary action and an optional dismiss glyph. The message is a
/// <see cref="Func{T}"/> of <see cref="UiText"/>, so a language switch redraws it.
/// </summary>
public partial class KitAlert : PanelContainer
{
	private readonly Func<UiText> _text;
	private readonly Label _label = new()
	{
		ThemeTypeVariation = Variations.TextBody,
		AutowrapMode = TextServer.AutowrapMode.WordSmart
	};
	/// <summary>
	/// An alert's icon, label, action and dismiss, laid out on one row. The text and the
	/// accessible name are redrawn on every locale change.
	/// </summary>
	public KitAlert(AlertKind kind, Func<UiText> text, (Func<UiText> Label, Action Pressed)? action = null, Action? dismissed = null)
	{
		Kind = kind;
		_text = text ?? throw new ArgumentNullException(nameof(text));
		Name = "Alert";
		ThemeTypeVariation = AlertLook.Variation(kind);
		MouseFilter = MouseFilterEnum.Pass;
		// An error is announced the moment it lands; any other note waits its turn.
		this.AccessibilityLive = kind == AlertKind.Error
			? AccessibilityServer.AccessibilityLiveMode.Assertive
			: AccessibilityServer.AccessibilityLiveMode.Polite;
		// The row passes mouse events on, so the alert's buttons still get presses while the panel
		// lets the rest through.
		HBoxContainer row = new() { MouseFilter = MouseFilterEnum.Pass };
		row.ThemeTypeVariation = Variations.GapSm;
		row.AddChild(new KitIcon(AlertLook.Icon(kind), 20, AlertLook.Role(kind))
		{
			SizeFlagsVertical = SizeFlags.ShrinkBegin
		});
		_label.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		// Clicks on the message text fall through to the row beneath.
		_label.MouseFilter = MouseFilterEnum.Ignore;
		// The narrowest width the message ever wraps at.
		_label.CustomMinimumSize = new Vector2(160, 0);
		row.AddChild(_label);
		if (action is { } shown)
		{
			Action = new KitButton(ButtonKind.Secondary, shown.Label)
			{
				SizeFlagsVertical = SizeFlags.ShrinkBegin
			};
			Action.Pressed += shown.Pressed;
			row.AddChild(Action);
		}
		if (dismissed is not null)
		{
			// Small, to match the icon: the dismiss mark rides a compact message.
			DismissButton = new KitButton(ButtonKind.Icon,
				() => L.Common.Close, Game.Theme.Icon.Close)
			{
				Small = true,
				SizeFlagsVertical = SizeFlags.ShrinkBegin
			};
			DismissButton.Pressed += dismissed;
			row.AddChild(DismissButton);
		}
		AddChild(row);
		// The text and accessible name are first set when the alert is bound, not here, so both
		// stay empty until it enters the tree.
		this.BindLocale(localizer =>
		{
			_label.Text = _text().Resolve(localizer);
			// A screen reader is told the kind first, then the wording, so a status is
			// never heard as bare text.
			this.AccessibilityName = localizer.Text(AlertLook.Name(kind));
			// Reads the label after it is set above, so the description always carries the wording
			// just resolved. Swapping these two lines would lag the description one locale behind.
			this.AccessibilityDescription = _label.Text;
		});
	}
	/// <summary>The alert's severity, exactly as built.</summary>
	public AlertKind Kind { get; }
	/// <summary>The action the alert was built with — <see langword="null"/> where it
	/// carries none.</summary>
	public KitButton? Action { get; }
	/// <summary>The dismiss button the alert was built with — <see langword="null"/>
	/// where it is permanent.</summary>
	public KitButton? DismissButton { get; }
	/// <summary>The alert's own message, resolved at the last locale change.</summary>
	public string Shown => _label.Text;
}
/// <summary>
/// The build behind <see cref="KitBindings.BindLocale"/> — an owner's whole locale
/// contract as one call.
/// </summary>
public static class KitBindings
{
	/// <summary>
	/// Runs <paramref name="update"/> with the host's localizer whenever the owner is bound,
	/// and again on every locale change until it is unbound.
	/// </summary>
	public static void BindLocale(this Node owner, Action<Localizer> update)
	{
		ArgumentNullException.ThrowIfNull(owner);
		ArgumentNullException.ThrowIfNull(update);
		// Holds the localizer that was subscribed, so unbinding detaches from that same instance
		// even if the host now returns another.
		Localizer? bound = null;
		NodeBindings.Bind(owner, () =>
		{
			bound = AppHost.Of(owner).Localizer;
			// Subscribes before the first update, so a change raised during that update still
			// reaches the owner.
			bound.LocaleChanged += Update;
			update(bound);
		}, () =>
		{
			// An unbind with no bind before it, or a second unbind, finds nothing to detach and
			// does nothing.
			if (bound is null)
				return;
			bound.LocaleChanged -= Update;
			bound = null;
		});
		return;
		// Reads the captured localizer when called, not when bound. Removal matches the earlier
		// subscription because delegates to the same method and target compare equal.
		void Update() => update(bound!);
	}
}
