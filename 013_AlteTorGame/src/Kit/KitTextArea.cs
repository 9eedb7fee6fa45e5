/*
 * Multi-line text input on top of Godot's TextEdit that fits the kit field contract: text changes
 * raise Changed, losing focus raises Left, and Ctrl+Enter (Cmd+Enter on macOS) raises Submitted.
 * Off and Invalid switch editability, focus and theme variation. A right-click release or the menu
 * action opens a KitMenu built by MenuEntries, where each item computes its own disabled reason
 * from edit state, selection and clipboard. Theme changes recompute the minimum height from the
 * line count, and locale changes refresh the placeholder.
 */
using System;
using AlteTor.App.Kit;
using AlteTor.App.Shell;
using AlteTor.Game.Input;
using AlteTor.Localization;
using Godot;

namespace AlteTor.Game.Kit;

/// <summary>
/// Основной многострочный ввод - описание, ответ, комментарий, важная заметка.
/// TextEdit даёт перенос и выделение.
/// </summary>
public partial class KitTextArea : TextEdit, IKitField
{
	public event Action? Changed;
	public event Action? Left;
	public event Action? Submitted;

	/// <summary>
	/// Clamped to at least 2 in the constructor and used only to size the minimum height.
	/// </summary>
	private readonly int _lines;
	private Func<UiText>? _placeholder;
	private Func<UiText>? _disabledReason;

	private bool _invalid;
	private bool _off;
	private KitMenu? _menu;

	public bool Invalid
	{
		get => _invalid;
		set
		{
			_invalid = value;
			// An empty variation returns the control to the default TextEdit styling.
			ThemeTypeVariation = value ? AlteTor.Game.Theme.Variations.TextAreaError : "";
		}
	}

	public bool Off
	{
		get => _off;
		set
		{
			_off = value;
			Editable = !value;
			// With no focus mode, keyboard navigation skips a disabled field.
			FocusMode = value ? FocusModeEnum.None : FocusModeEnum.All;
			MouseDefaultCursorShape = value ? CursorShape.Forbidden : CursorShape.Ibeam;
		}
	}

	public Func<UiText>? DisabledReason
	{
		get => _disabledReason;
		set
		{
			_disabledReason = value;
			// The closure reads _off on demand, so later Off changes take effect without setting
			// the reason again.
			KitTooltip.SetDisabledReason(this, () => _off, value);
		}
	}

	/// <summary>
	/// A menu that has already closed is reported as null.
	/// </summary>
	public KitMenu? Menu => _menu is { IsOpen: true } ? _menu : null;

	public Control FocusTarget => this;

	public string Value => Text;

	public Func<UiText>? OwnHint => null;

	public Msg? OwnError() => null;

	public void ShowInvalid(bool invalid) => Invalid = invalid;

	void IKitField.Describe(string label, string description)
	{
		this.AccessibilityName = label;
		this.AccessibilityDescription = description;
	}

	public KitTextArea(Func<UiText>? placeholder = null, int lines = 6)
	{
		_placeholder = placeholder;
		// For example, lines = 1 becomes 2.
		_lines = Math.Max(2, lines);
		// The built-in menu is turned off because OpenMenu supplies its own.
		ContextMenuEnabled = false;
		EmojiMenuEnabled = false;
		MiddleMousePasteEnabled = false;
		WrapMode = LineWrappingMode.Boundary;
		AutowrapMode = TextServer.AutowrapMode.WordSmart;
		CaretBlink = true;
		FocusMode = FocusModeEnum.All;
		SizeFlagsHorizontal = SizeFlags.ExpandFill;
		MouseDefaultCursorShape = CursorShape.Ibeam;
		FocusExited += () => Left?.Invoke();
		TextChanged += () => Changed?.Invoke();
		// Refresh runs with the current localizer and sets the placeholder.
		KitBindings.BindLocale(this, Refresh);
	}

	public KitTextArea() : this(null, 6)
	{
	}

	public void Paste()
	{
		if (!Editable)
		{
			return;
		}
		// The clipboard passes through TextEntry.Pasted, and an empty result inserts nothing.
		var text = TextEntry.Pasted(DisplayServer.ClipboardGet());
		if (text.Length == 0)
		{
			return;
		}
		// Grouping the delete and the insert makes one paste a single undo step.
		BeginComplexOperation();
		if (HasSelection())
		{
			DeleteSelection();
		}
		InsertTextAtCaret(text);
		EndComplexOperation();
	}

	public KitMenu? OpenMenu(Vector2 at)
	{
		// Closing the previous menu first keeps at most one open.
		_menu?.Close();
		// A field that is Off has no focus mode, so it is not given focus.
		if (!HasFocus() && FocusMode != FocusModeEnum.None)
		{
			GrabFocus();
		}
		_menu = KitMenu.OpenAt(this, MenuEntries(), at);
		return _menu;
	}

	public override void _GuiInput(InputEvent @event)
	{
		switch (@event)
		{
			case InputEventMouseButton { ButtonIndex: MouseButton.Right } button:
				if (!button.Pressed)
				{
					// The menu opens on release. The press is accepted too, so TextEdit never
					// handles it. Position is local and is converted to global coordinates.
					OpenMenu(GetGlobalTransform() * button.Position);
				}
				AcceptEvent();
				break;
			// Enter without the platform modifier falls through to TextEdit and inserts a newline.
			case InputEventKey { Pressed: true, Keycode: Key.Enter or Key.KpEnter } enter
				when ShellInput.IsMac ? enter.MetaPressed : enter.CtrlPressed:
				Submitted?.Invoke();
				AcceptEvent();
				break;
			// Свободный перенос - обычный Tab идёт сюда, и поле становилось ловушкой.
			case InputEventKey { Pressed: true, Keycode: Key.Tab } tab
				when tab is { AltPressed: false, MetaPressed: false, CtrlPressed: false }:
				(tab.ShiftPressed ? FindPrevValidFocus() : FindNextValidFocus())?.GrabFocus();
				// Accepting the event stops TextEdit from also inserting a tab character.
				AcceptEvent();
				break;
			// The paste shortcut goes through Paste, so keyboard pastes are filtered like menu
			// pastes.
			case InputEventKey { Pressed: true } k when k.IsAction(UiActions.Paste, true):
				Paste();
				AcceptEvent();
				break;
			case InputEventKey { Pressed: true } k when k.IsAction(UiActions.Menu, true):
				var rect = GetGlobalRect();
				// Keyboard-opened menus anchor 8 px in from the left edge, just below the field.
				OpenMenu(new Vector2(rect.Position.X + 8f, rect.End.Y));
				AcceptEvent();
				break;
		}
	}

	public override void _Notification(int what)
	{
		if (what == NotificationThemeChanged && IsInsideTree())
		{
			// Мигание каретки - убранный эффект, включённый по умолчанию.
			CaretBlink = !KitMotion.Reduced(this);
			var normal = GetThemeStylebox(AlteTor.Game.Theme.ThemeItems.Normal);
			// Height is line height × _lines plus the stylebox's vertical padding. For example, 20
			// × 6 + 16 = 136. Width is kept.
			CustomMinimumSize = new Vector2(CustomMinimumSize.X, GetLineHeight() * _lines + normal.GetMinimumSize().Y);
		}
	}

	private MenuEntry[] MenuEntries()
	{
		var mac = ShellInput.IsMac;
		return
		[
			new MenuEntry
			{
				// Each DisabledReason is checked in order: the read-only reason wins, then the
				// missing-history reason, and null means enabled.
				Label = () => L.Kit.Edit.Undo,
				Shortcut = new KeyChord("Z", true, false, false),
				DisabledReason = () => EditBlock() ?? (HasUndo() ? null : L.Kit.Edit.NothingToUndo),
				Run = Undo
			},
			new MenuEntry
			{
				Label = () => L.Kit.Edit.Redo,
				Shortcut = mac ? new KeyChord("Z", true, true, false) : new KeyChord("Y", true, false, false),
				DisabledReason = () => EditBlock() ?? (HasRedo() ? null : L.Kit.Edit.NothingToRedo),
				Run = Redo
			},
			MenuEntry.Separator,
			new MenuEntry
			{
				Label = () => L.Kit.Edit.Cut,
				Shortcut = new KeyChord("X", true, false, false),
				DisabledReason = () => EditBlock() ?? SelectionBlock(),
				Run = () => Cut()
			},
			new MenuEntry
			{
				Label = () => L.Kit.Edit.Copy,
				Shortcut = new KeyChord("C", true, false, false),
				DisabledReason = SelectionBlock,
				Run = () => Copy()
			},
			new MenuEntry
			{
				Label = () => L.Kit.Edit.Paste,
				Shortcut = new KeyChord("V", true, false, false),
				DisabledReason = () => EditBlock() ?? (DisplayServer.ClipboardHas() ? null : L.Kit.Edit.EmptyClipboard),
				Run = Paste
			},
			MenuEntry.Separator,
			// Даже на пустом поле - выделить нечего, но подпись остаётся тем же пунктом.
			new MenuEntry { Label = () => L.Kit.Edit.SelectAll, Shortcut = new KeyChord("A", true, false, false), Run = SelectAll }
		];
	}

	private UiText? EditBlock() => Editable ? null : L.Kit.Edit.ReadOnly;

	/// <summary>
	/// Copy depends only on this check, so copying still works on a read-only field.
	/// </summary>
	private UiText? SelectionBlock() => HasSelection() ? null : L.Kit.Edit.NoSelection;

	/// <summary>
	/// A missing placeholder clears the text to an empty string.
	/// </summary>
	private void Refresh(Localizer localizer) => PlaceholderText = _placeholder?.Invoke().Resolve(localizer) ?? "";
}
