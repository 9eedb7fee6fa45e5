using System;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using Godot;

namespace AlteTor.Game.Kit;

/// <summary>
/// A copy and one action above the control it rises from, icon on the left (rule 3S.39): the overlay
/// owns the lifetime and places and expires it (<see cref="KitOverlay.Toast"/>). <c>Name</c> is what it
/// always was, so test seams/driving scripts find it unchanged.
/// </summary>
public partial class KitToast : PanelContainer
{
    private readonly Func<UiText> _text;
    private readonly Label _label = new()
    {
        ThemeTypeVariation = Variations.TextBody,
        AutowrapMode = TextServer.AutowrapMode.WordSmart
    };

    public KitToast(Func<UiText> text, AlertKind? kind = null, (Func<UiText> Label, System.Nullable<Icon> Icon, Action Run)? action = null)
    {
        // The text is called again on every language change, so it may not be null.
        _text = text ?? throw new ArgumentNullException(nameof(text));
        Name = "Toast";
        ThemeTypeVariation = Variations.PanelToast;
        // The toast takes the pointer and is announced politely as it appears.
        MouseFilter = MouseFilterEnum.Stop;
        this.AccessibilityLive = AccessibilityServer.AccessibilityLiveMode.Polite;
        // The row lets the pointer through to the panel, which stops it.
        var row = new HBoxContainer { ThemeTypeVariation = Variations.GapSm, MouseFilter = MouseFilterEnum.Pass };
        // No kind, no icon. The row runs icon, copy, action, close from left to right.
        if (kind is { } state)
        {
            row.AddChild(new KitIcon(AlertLook.Icon(state), 20,
                    AlertLook.Role(state))
                { SizeFlagsVertical = SizeFlags.ShrinkCenter }, false,
                Node.InternalMode.Disabled);
        }
        _label.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _label.VerticalAlignment = VerticalAlignment.Center;
        // An autowrapped label has almost no minimum width of its own. The 180 px floor keeps the
        // copy from folding to one word per line.
        _label.CustomMinimumSize = new Vector2(180f, 0f);
        // Clicks on the copy fall through to the panel.
        _label.MouseFilter = MouseFilterEnum.Ignore;
        row.AddChild(_label, false, Node.InternalMode.Disabled);
        if (action is { } entry)
        {
            Action = new KitButton(ButtonKind.Ghost, entry.Label, entry.Icon)
                { SizeFlagsVertical = SizeFlags.ShrinkCenter };
            // The toast adds nothing to the press beyond the given action.
            Action.Pressed += entry.Run;
            row.AddChild(Action, false, Node.InternalMode.Disabled);
        }
        DismissButton = new KitButton(ButtonKind.Icon, () => L.Common.Close,
                Icon.Close)
            { Small = true, SizeFlagsVertical = SizeFlags.ShrinkCenter };
        row.AddChild(DismissButton, false, Node.InternalMode.Disabled);
        AddChild(row, false, Node.InternalMode.Disabled);
        KitBindings.BindLocale(this, localizer =>
        {
            _label.Text = _text().Resolve(localizer);
            // The accessible name is set from the same resolved text as the label, so both change
            // together.
            this.AccessibilityName = _label.Text;
        });
    }

    /// <summary>The announcement's own button, <c>null</c> unless the toast named an action.</summary>
    public KitButton? Action
    {
        get;
    }
    /// <summary>The built in dismiss control, always present (the overlay runs its dismiss).</summary>
    public KitButton DismissButton
    {
        get;
    }

    /// <summary>The text it carries right now, resolved (tests assert what it shows).</summary>
    public string Shown
    {
        get
        {
            return _label.Text;
        }
    }
}
