using System;
using AlteTor.Game.Theme;
using AlteTor.Localization;
using Godot;

namespace AlteTor.Game.Kit;

/// <summary>The app's button: styled by its kind, with localized words, an optional icon,
/// a tooltip and a loading state.</summary>
public partial class KitButton : Button
{
    private Func<UiText> _label;
    private Func<UiText> _hint;
    private Func<UiText> _disabledReason;
    private Icon? _glyph;
    private bool _loading;
    private bool _disabled;
    private bool _small;
    private KitSpinner? _spinner;
    private Localizer? _localizer;

    public KitButton(ButtonKind kind, Func<UiText> label, Icon? icon = null)
    {
        ArgumentNullException.ThrowIfNull(label);
        Kind = kind;
        _label = label;
        _glyph = icon;

        ThemeTypeVariation = kind switch
        {
            ButtonKind.Primary => Variations.ButtonPrimary,
            ButtonKind.Ghost => Variations.ButtonGhost,
            ButtonKind.Danger => Variations.ButtonDanger,
            ButtonKind.Icon => Variations.ButtonIcon,
            ButtonKind.Toggle => Variations.ButtonToggle,
            _ => (StringName)"",
        };
        ToggleMode = kind == ButtonKind.Toggle;
        // Reachable by keyboard even when disabled, because a disabled button explains itself.
        FocusMode = FocusModeEnum.All;
        MouseDefaultCursorShape = CursorShape.PointingHand;
        // An icon-only button centers its glyph.
        if (kind == ButtonKind.Icon)
            IconAlignment = HorizontalAlignment.Center;
        KitBindings.BindLocale(this, localizer => { _localizer = localizer; Refresh(); });
    }

    public ButtonKind Kind { get; }

    /// <summary>The words — and the icon button's only representation (tooltip, accessible name).</summary>
    public Func<UiText> Label
    {
        // A null label reads as empty text instead of throwing.
        get => _label ?? (static () => default);
        set { _label = value; Refresh(); }
    }

    /// <summary>Tooltip beyond the words — the icon button's intent, which its glyph can't show.</summary>
    public Func<UiText>? Hint
    {
        get => _hint;
        set { _hint = value; Refresh(); }
    }

    /// <summary>Why it's unclickable, shown as the tooltip while the button is disabled.</summary>
    public Func<UiText>? DisabledReason
    {
        get => _disabledReason;
        set { _disabledReason = value; Refresh(); }
    }

    public Icon? Glyph
    {
        get => _glyph;
        set { _glyph = value; Refresh(); }
    }

    public bool Off
    {
        get => _disabled;
        set { _disabled = value; Refresh(); }
    }

    public bool Small
    {
        get => _small;
        // Refresh follows because the glyph size depends on _small.
        set { _small = value; UpdateSize(); Refresh(); }
    }

    public bool Loading
    {
        get => _loading;
        set { _loading = value; Refresh(); }
    }

    public override void _EnterTree()
    {
        UpdateSize();
    }

    public override void _Notification(int what)
    {
        // Theme changes can change the heights and the font colour the spinner copies.
        if (what == NotificationThemeChanged)
            UpdateSize();
    }

    private void UpdateSize()
    {
        if (!IsInsideTree()) return;
        // A small button uses the hit-target height instead. An icon button is square, so a height
        // of 32 gives 32×32; other kinds get only a minimum height.
        int controlHeight = GetThemeConstant(_small ? ThemeKeys.HitTarget : ThemeKeys.ControlHeight, ThemeKeys.Kit);
        CustomMinimumSize = Kind == ButtonKind.Icon
            ? new Vector2(controlHeight, controlHeight)
            : new Vector2(0, controlHeight);
        if (_spinner is not null)
        {
            _spinner.Diameter = 16;
            _spinner.Tint = GetThemeColor(ThemeItems.FontColor);
        }
    }

    private void Refresh()
    {
        // Setters before the locale is bound or outside the tree only store their value; the
        // BindLocale callback sets the localizer and calls this again.
        if (_localizer is null || !IsInsideTree()) return;
        var resolved = Label.Invoke().Resolve(_localizer);
        // An icon button has no words in its visual (they live in a11y and the tooltip).
        Text = Kind == ButtonKind.Icon ? "" : resolved;
        if (_glyph is { } icon)
            Icon = Icons.Get(icon, Kind == ButtonKind.Icon && !_small ? 20 : 16);
        else
            Icon = null!;
        this.AccessibilityName = resolved;
        // A loading button is disabled too, so it cannot be clicked again while its work runs.
        Disabled = _disabled || _loading;
        MouseDefaultCursorShape = _loading ? CursorShape.Busy
            : _disabled ? CursorShape.Forbidden
            : CursorShape.PointingHand;
        ShowLoading();
        // The lambda reads the fields when the tooltip is shown, so it follows later state
        // changes. Priority: loading, then the disabled reason (only while disabled), then the
        // hint, then the words of an icon button; otherwise empty.
        KitTooltip.Set(this, () => _loading ? (UiText)L.Common.Loading
            : _disabled && _disabledReason is not null ? _disabledReason()
            : _hint is not null ? _hint()
            // An icon button's words are its only identification — the tooltip is where the sighted learn them.
            : Kind == ButtonKind.Icon ? Label() : default(UiText));
    }

    /// <summary>Holds its look so the words changing can't move it; the spinner takes over.</summary>
    private void ShowLoading()
    {
        if (_loading)
        {
            // The disabled look is swapped for the normal one and the words and icon go
            // transparent. The text still takes up its width, so the button keeps its size while
            // the spinner covers it.
            AddThemeStyleboxOverride(ThemeItems.Disabled, GetThemeStylebox(ThemeItems.Normal));
            AddThemeColorOverride(ThemeItems.FontDisabledColor, GamePalette.Transparent);
            AddThemeColorOverride(ThemeItems.IconDisabledColor, GamePalette.Transparent);
            if (_spinner is null)
            {
                _spinner = new KitSpinner { Diameter = 16 };
                _spinner.SetAnchorsPreset(LayoutPreset.Center);
                _spinner.GrowHorizontal = GrowDirection.Both;
                _spinner.GrowVertical = GrowDirection.Both;
                // The spinner is an internal child, so it is left out of GetChildren by default
                // and is created once, then only shown or hidden.
                AddChild(_spinner, forceReadableName: false, @internal: InternalMode.Front);
            }
            _spinner.Tint = GetThemeColor(ThemeItems.FontColor);
            _spinner.Visible = true;
        }
        else
        {
            RemoveThemeStyleboxOverride(ThemeItems.Disabled);
            RemoveThemeColorOverride(ThemeItems.FontDisabledColor);
            RemoveThemeColorOverride(ThemeItems.IconDisabledColor);
            if (_spinner is not null) _spinner.Visible = false;
        }
    }
}
