/*
 * Builds the settings panel: a wrapping row of toggle chips, one per entry of Sec.Ordered, above
 * the active section page. Each chip press goes through Shell.OpenSettings rather than swapping
 * the page here. TryNavigate and Compose both show a page through Show, using the section code in
 * the address's first argument. Show keeps one section in Body at a time and resyncs every chip's
 * pressed state and style to match. FocusControl lets outside callers focus a named control on the
 * current page.
 */
using System.Collections.Generic;
using System.Linq;
using AlteTor.App.Shell;
using AlteTor.Game.Kit;
using AlteTor.Game.Shell.Settings;
using AlteTor.Localization;
using AlteTor.Workspace;
using Godot;
using Sec = AlteTor.App.Shell.SettingsSections;
using V = AlteTor.Game.Theme.Variations;

namespace AlteTor.Game.Shell.Panels;

public partial class SettingsPanel : PanelView
{
	private readonly Dictionary<string, Button> _chips = new();
	private readonly ButtonGroup _group = new();
	private HFlowContainer _nav = null!;

	public SettingsSection Section { get; private set; } = null!;
	public IReadOnlyDictionary<string, Button> Chips => _chips;

	/// <summary>
	/// When the current page is not GeneralSettings, this returns a fresh empty dictionary, so
	/// callers never get null.
	/// </summary>
	public IReadOnlyDictionary<string, Button> LanguageButtons =>
		Section is GeneralSettings general
			? general.LanguageButtons
			: new Dictionary<string, Button>();

	public override bool TryNavigate(PanelAddress address)
	{
		if (!PanelCatalog.IsSettings(address))
			return false;

		Show(address.Args[0]);
		return true;
	}

	public bool FocusControl(string name)
	{
		// Only direct children of the section are found by name, because GetNodeOrNull treats the
		// name as a relative path.
		var control = Section.GetNodeOrNull<Control>(name);
		if (control == null)
			return false;

		(KitOverlay.Focusable(control).FirstOrDefault() ?? _chips[Section.Code]).GrabFocus();

		// Only the nearest ScrollContainer ancestor is scrolled, so nested scrollers further out
		// are left alone.
		for (var parent = control.GetParent(); parent != null; parent = parent.GetParent())
		{
			if (parent is ScrollContainer scroll)
			{
				scroll.EnsureControlVisible(control);
				break;
			}
		}

		return true;
	}

	protected override void Compose()
	{
		// A row rather than tabs: tabs read as modes rather than places.
		_nav = new HFlowContainer
		{
			Name = "Sections",
			ThemeTypeVariation = V.FlowGap,
			MouseFilter = MouseFilterEnum.Pass,
		};

		foreach (var section in Sec.Ordered)
		{
			var chip = new Button
			{
				Name = section,
				ToggleMode = true,
				ButtonGroup = _group,
				FocusMode = FocusModeEnum.All,
				MouseDefaultCursorShape = CursorShape.PointingHand,
			};
			chip.BindText(Shell.Localizer, () => Sec.Title(section));
			chip.Pressed += () => Shell.OpenSettings(section);
			_chips[section] = chip;
			_nav.AddChild(chip);
		}

		Body.AddChild(_nav);
		Show(Tab.Address.Args[0]);
	}

	protected override void OnLocaleChanged() =>
		_nav.AccessibilityName = Shell.Text(L.Panels.Settings.Sections);

	private void Show(string code)
	{
		// Showing the code already on screen does nothing, so repeated navigation keeps the page
		// and its state.
		if (Section != null)
		{
			if (Section.Code == code)
				return;

			Body.RemoveChild(Section);
			Section.QueueFree();
		}

		// Any code not listed, including an empty one, falls back to the general page.
		Section = code switch
		{
			"interface" => new InterfaceSettings(),
			"accessibility" => new AccessibilitySettings(),
			"graphics" => new GraphicsSettings(),
			"controls" => new ControlsSettings(),
			"notices" => new NoticesSettings(),
			"privacy" => new PrivacySettings(),
			"about" => new AboutSettings(),
			"account" => new AccountSettings(),
			_ => new GeneralSettings(),
		};
		Section.Build(Shell);
		Body.AddChild(Section);

		// If the code has no chip, every chip ends up unpressed.
		foreach (var (name, chip) in _chips)
		{
			var selected = name == code;
			// SetPressedNoSignal changes the chip without raising Pressed, so syncing here does
			// not call OpenSettings again.
			chip.SetPressedNoSignal(selected);
			chip.ThemeTypeVariation = selected ? V.ButtonChipSelected : V.ButtonChip;
		}
	}
}
