using System;
using Godot;
using AlteTor.Game.Theme;
using AlteTor.Localization;

namespace AlteTor.Game.Kit;

/// <summary>
/// Inline text that is itself a control and not a caption of one: a link
/// button that either opens an address outside the game or runs an action
/// the game takes itself.
/// </summary>
public partial class KitLink : HBoxContainer
{
    private readonly Func<UiText> _text;
    private Func<UiText> _disabledReason;
    private string _url;

    /// <summary>
    /// With an <paramref name="url"/> it is a destination outside the
    /// game and is opened by the system; without one it is an action the
    /// game takes itself.
    /// </summary>
    public KitLink(Func<UiText> text, string url = null, Action action = null)
    {
        _text = text ?? throw new ArgumentNullException(nameof(text));
        _url = url;

        // The container itself ignores the mouse; only the button reacts to it.
        MouseFilter = MouseFilterEnum.Ignore;
        ThemeTypeVariation = Variations.GapHair;

        // A link button gives the underline on hover and the pointing
        // cursor; its height is fixed at 24 pixels.
        Button = new LinkButton
        {
            Underline = LinkButton.UnderlineMode.OnHover,
            MouseDefaultCursorShape = CursorShape.PointingHand,
            FocusMode = FocusModeEnum.All,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
            CustomMinimumSize = new Vector2(0, 24),
        };
        // The address is read at press time, so one set later is the one
        // opened.
        Button.Pressed += () =>
        {
            if (Url != null)
            {
                OS.ShellOpen(Url);
            }
            // A link given both an address and an action does both: the address is opened first,
            // then the action runs.
            action?.Invoke();
        };
        AddChild(Button);

        // The arrow out of the game trails the text.
        if (url != null)
        {
            // The trailing icon is decided once, from the address given here; this is why Url may
            // not switch between having an address and having none.
            AddChild(new KitIcon(Icon.External, size: 16, role: ThemeKeys.Accent));
        }

        this.BindLocale(localizer =>
        {
            Button.Text = _text().Resolve(localizer);
            Button.AccessibilityName = Button.Text;
            // An action inside the game gets no description; a link out of it gets the localized
            // external-link text.
            Button.AccessibilityDescription =
                Url == null ? "" : localizer.Text(L.Kit.Link.External);
        });
    }

    /// <summary>Unconfigured, to be configured after it is wired up to a screen.</summary>
    public KitLink() : this(() => default)
    {
    }

    /// <summary>
    /// What the button opens; <c>null</c> while it is an action the game
    /// takes itself. Only the address can change: a link that leaves the
    /// game cannot be turned into one that stays in it, or the other way.
    /// </summary>
    public string Url
    {
        get => _url;
        set
        {
            // The icon and the accessibility description were settled by whether an address
            // existed at construction. A link built without one, as by the parameterless
            // constructor, can therefore never be given one.
            if ((value == null) != (_url == null))
            {
                throw new InvalidOperationException(
                    "A link leaves the game or stays in it for good: only its address can change.");
            }
            _url = value;
        }
    }

    /// <summary>
    /// The button itself, for a screen that needs to focus it or lay it
    /// out with other controls.
    /// </summary>
    public LinkButton Button { get; }

    /// <summary>
    /// Disables the button and shows the forbidden cursor over it while
    /// it is off.
    /// </summary>
    public bool Off
    {
        get => Button.Disabled;
        set
        {
            Button.Disabled = value;
            // The pointing cursor comes back when the button is on again.
            Button.MouseDefaultCursorShape = value
                ? CursorShape.Forbidden
                : CursorShape.PointingHand;
        }
    }

    /// <summary>
    /// Why the action is off, shown through
    /// <see cref="KitTooltip.SetDisabledReason"/> while the button is
    /// disabled.
    /// </summary>
    public Func<UiText> DisabledReason
    {
        get => _disabledReason;
        set
        {
            _disabledReason = value;
            // The tooltip is handed a check of Button.Disabled rather than its value now, so
            // toggling Off later needs no second call.
            KitTooltip.SetDisabledReason(Button, () => Button.Disabled, value);
        }
    }
}
