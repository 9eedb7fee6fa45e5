using Godot;

namespace AlteTor.Game.Theme;

/// <summary>
/// Theme item names. These are THEME SLOT names: they decide how a control
/// kind looks, never what it reads.
/// </summary>
public static class ThemeItems
{
    /// <summary>The 'normal' style/color/constant slot every control kind reads.</summary>
    public static readonly StringName Normal = "normal";

    /// <summary>The 'hover' pointer-over slot.</summary>
    public static readonly StringName Hover = "hover";

    /// <summary>The 'pressed' held-button slot.</summary>
    public static readonly StringName Pressed = "pressed";

    /// <summary>The 'disabled' greyed-out slot.</summary>
    public static readonly StringName Disabled = "disabled";

    /// <summary>The 'focus' keyboard-focus slot.</summary>
    public static readonly StringName Focus = "focus";

    /// <summary>The 'panel' card-background style.</summary>
    public static readonly StringName Panel = "panel";

    /// <summary>The 'font' override used to re-skin text per variation.</summary>
    public static readonly StringName Font = "font";

    /// <summary>The 'font_size' override sizing text controls.</summary>
    public static readonly StringName FontSize = "font_size";

    /// <summary>The default text color.</summary>
    public static readonly StringName FontColor = "font_color";

    /// <summary>The mouse-hover text color.</summary>
    public static readonly StringName FontHoverColor = "font_hover_color";

    /// <summary>The pressed text color.</summary>
    public static readonly StringName FontPressedColor = "font_pressed_color";

    /// <summary>The hovered-while-pressed text color.</summary>
    public static readonly StringName FontHoverPressedColor = "font_hover_pressed_color";

    /// <summary>The keyboard-focus text color.</summary>
    public static readonly StringName FontFocusColor = "font_focus_color";

    /// <summary>The disabled text color.</summary>
    public static readonly StringName FontDisabledColor = "font_disabled_color";

    /// <summary>The default icon color.</summary>
    public static readonly StringName IconNormalColor = "icon_normal_color";

    /// <summary>The mouse-hover icon color.</summary>
    public static readonly StringName IconHoverColor = "icon_hover_color";

    /// <summary>The keyboard-focus icon color.</summary>
    public static readonly StringName IconFocusColor = "icon_focus_color";

    /// <summary>The pressed icon color.</summary>
    public static readonly StringName IconPressedColor = "icon_pressed_color";

    /// <summary>The icon-disabled color.</summary>
    public static readonly StringName IconDisabledColor = "icon_disabled_color";

    /// <summary>The 'separation' constant for box/list spacing.</summary>
    public static readonly StringName Separation = "separation";

    /// <summary>The 'h_separation' horizontal-only spacing constant.</summary>
    public static readonly StringName HSeparation = "h_separation";

    /// <summary>The 'v_separation' vertical-only spacing constant.</summary>
    public static readonly StringName VSeparation = "v_separation";

    /// <summary>The 'fill' style item.</summary>
    public static readonly StringName Fill = "fill";

    /// <summary>The 'slider' type-level track background item.</summary>
    public static readonly StringName Slider = "slider";

    /// <summary>The 'grabber_area' slider fill-portion style override.</summary>
    public static readonly StringName GrabberArea = "grabber_area";

    /// <summary>The 'grabber_area_highlight' hovered-fill style override.</summary>
    public static readonly StringName GrabberAreaHighlight = "grabber_area_highlight";

    /// <summary>The 'read_only' LineEdit style item.</summary>
    public static readonly StringName ReadOnly = "read_only";

    /// <summary>The 'margin_left' inset constant.</summary>
    public static readonly StringName MarginLeft = "margin_left";

    /// <summary>The 'margin_top' inset constant.</summary>
    public static readonly StringName MarginTop = "margin_top";

    /// <summary>The 'margin_right' inset constant.</summary>
    public static readonly StringName MarginRight = "margin_right";

    /// <summary>The 'margin_bottom' inset constant.</summary>
    public static readonly StringName MarginBottom = "margin_bottom";

    /// <summary>The 'checked' toggle-on glyph.</summary>
    public static readonly StringName Checked = "checked";

    /// <summary>The 'unchecked' toggle-off glyph.</summary>
    public static readonly StringName Unchecked = "unchecked";

    /// <summary>The 'checked_disabled' disabled toggle-on glyph.</summary>
    public static readonly StringName CheckedDisabled = "checked_disabled";

    /// <summary>The 'unchecked_disabled' disabled toggle-off glyph.</summary>
    public static readonly StringName UncheckedDisabled = "unchecked_disabled";

    /// <summary>The 'checked_mirrored' mirrored toggle-on glyph.</summary>
    public static readonly StringName CheckedMirrored = "checked_mirrored";

    /// <summary>The 'unchecked_mirrored' mirrored toggle-off glyph.</summary>
    public static readonly StringName UncheckedMirrored = "unchecked_mirrored";

    /// <summary>The 'radio_checked' selected radio glyph.</summary>
    public static readonly StringName RadioChecked = "radio_checked";

    /// <summary>The 'radio_unchecked' unselected radio glyph.</summary>
    public static readonly StringName RadioUnchecked = "radio_unchecked";
}

/// <summary>
/// Palette class names and the color and sizing keys stored under them in
/// the theme.
/// </summary>
public static class ThemeKeys
{
    /// <summary>The 'Palette' grammar palette class.</summary>
    public static readonly StringName Palette = "Palette";

    /// <summary>The 'positive' grammar color key.</summary>
    public static readonly StringName Positive = "positive";

    /// <summary>The 'negative' grammar color key.</summary>
    public static readonly StringName Negative = "negative";

    /// <summary>The 'warning' grammar color key.</summary>
    public static readonly StringName Warning = "warning";

    /// <summary>The 'info' grammar color key.</summary>
    public static readonly StringName Info = "info";

    /// <summary>The 'Surface' grammar palette class.</summary>
    public static readonly StringName Surface = "Surface";

    /// <summary>The 'blur' grammar color key.</summary>
    public static readonly StringName Blur = "blur";

    /// <summary>The 'highlight' grammar color key.</summary>
    public static readonly StringName Highlight = "highlight";

    /// <summary>The 'scrim' grammar color key.</summary>
    public static readonly StringName Scrim = "scrim";

    /// <summary>The 'skeleton' grammar color key.</summary>
    public static readonly StringName Skeleton = "skeleton";

    /// <summary>The 'accent' grammar color key.</summary>
    public static readonly StringName Accent = "accent";

    /// <summary>The 'muted' grammar color key.</summary>
    public static readonly StringName Muted = "muted";

    /// <summary>The 'Kit' grammar palette class.</summary>
    public static readonly StringName Kit = "Kit";

    /// <summary>The 'control_height' sizing key.</summary>
    public static readonly StringName ControlHeight = "control_height";

    /// <summary>The 'hit_target' sizing key.</summary>
    public static readonly StringName HitTarget = "hit_target";

    /// <summary>The 'gap' sizing key.</summary>
    public static readonly StringName Gap = "gap";

    /// <summary>The 'code_box_width' sizing key.</summary>
    public static readonly StringName CodeBoxWidth = "code_box_width";

    /// <summary>The 'code_box_height' sizing key.</summary>
    public static readonly StringName CodeBoxHeight = "code_box_height";
}

/// <summary>
/// The type-variation names of the control grammar. They must stay spelled
/// exactly as written here, or a variation silently never matches.
/// </summary>
public static class Variations
{
    /// <summary>The 'TextDisplay' copywriting variation.</summary>
    public static readonly StringName TextDisplay = "TextDisplay";

    /// <summary>The 'TextTitle' copywriting variation.</summary>
    public static readonly StringName TextTitle = "TextTitle";

    /// <summary>The 'TextBody' copywriting variation.</summary>
    public static readonly StringName TextBody = "TextBody";

    /// <summary>The 'TextLabel' copywriting variation.</summary>
    public static readonly StringName TextLabel = "TextLabel";

    /// <summary>The 'TextMono' copywriting variation.</summary>
    public static readonly StringName TextMono = "TextMono";

    /// <summary>The 'TextCaption' copywriting variation.</summary>
    public static readonly StringName TextCaption = "TextCaption";

    /// <summary>The 'TextNumber' copywriting variation.</summary>
    public static readonly StringName TextNumber = "TextNumber";

    /// <summary>The 'ButtonPrimary' variation.</summary>
    public static readonly StringName ButtonPrimary = "ButtonPrimary";

    /// <summary>The 'ButtonGhost' variation.</summary>
    public static readonly StringName ButtonGhost = "ButtonGhost";

    /// <summary>The 'ButtonDanger' variation.</summary>
    public static readonly StringName ButtonDanger = "ButtonDanger";

    /// <summary>The 'TextHeading' variation.</summary>
    public static readonly StringName TextHeading = "TextHeading";

    /// <summary>The 'ButtonIcon' variation.</summary>
    public static readonly StringName ButtonIcon = "ButtonIcon";

    /// <summary>The 'ButtonChip' variation.</summary>
    public static readonly StringName ButtonChip = "ButtonChip";

    /// <summary>The 'ButtonChipSelected' variation.</summary>
    public static readonly StringName ButtonChipSelected = "ButtonChipSelected";

    /// <summary>The 'ButtonToggle' variation.</summary>
    public static readonly StringName ButtonToggle = "ButtonToggle";

    /// <summary>The 'MenuItem' variation.</summary>
    public static readonly StringName MenuItem = "MenuItem";

    /// <summary>The 'SelectButton' variation.</summary>
    public static readonly StringName SelectButton = "SelectButton";

    /// <summary>The 'InputError' validation-state variation.</summary>
    public static readonly StringName InputError = "InputError";

    /// <summary>The 'TextAreaError' validation-state variation.</summary>
    public static readonly StringName TextAreaError = "TextAreaError";

    /// <summary>The 'CodeBox' variation.</summary>
    public static readonly StringName CodeBox = "CodeBox";

    /// <summary>The 'CodeBoxError' variation.</summary>
    public static readonly StringName CodeBoxError = "CodeBoxError";

    /// <summary>The 'PanelPlate' variation.</summary>
    public static readonly StringName PanelPlate = "PanelPlate";

    /// <summary>The 'PanelDialog' variation.</summary>
    public static readonly StringName PanelDialog = "PanelDialog";

    /// <summary>The 'PanelToast' variation.</summary>
    public static readonly StringName PanelToast = "PanelToast";

    /// <summary>The 'AlertInfo' variation.</summary>
    public static readonly StringName AlertInfo = "AlertInfo";

    /// <summary>The 'AlertSuccess' variation.</summary>
    public static readonly StringName AlertSuccess = "AlertSuccess";

    /// <summary>The 'AlertWarning' variation.</summary>
    public static readonly StringName AlertWarning = "AlertWarning";

    /// <summary>The 'AlertError' variation.</summary>
    public static readonly StringName AlertError = "AlertError";

    /// <summary>The 'Tag' variation.</summary>
    public static readonly StringName Tag = "Tag";

    /// <summary>The 'Badge' variation.</summary>
    public static readonly StringName Badge = "Badge";

    /// <summary>The 'Kbd' variation.</summary>
    public static readonly StringName Kbd = "Kbd";

    /// <summary>The 'TextTag' variation.</summary>
    public static readonly StringName TextTag = "TextTag";

    /// <summary>The 'TextBadge' variation.</summary>
    public static readonly StringName TextBadge = "TextBadge";

    /// <summary>The 'TextKbd' variation.</summary>
    public static readonly StringName TextKbd = "TextKbd";

    /// <summary>The 'TextHint' variation.</summary>
    public static readonly StringName TextHint = "TextHint";

    /// <summary>The 'TextPositive' variation.</summary>
    public static readonly StringName TextPositive = "TextPositive";

    /// <summary>The 'TextNegative' variation.</summary>
    public static readonly StringName TextNegative = "TextNegative";

    /// <summary>The 'TextWarning' variation.</summary>
    public static readonly StringName TextWarning = "TextWarning";

    /// <summary>The 'TextInfo' variation.</summary>
    public static readonly StringName TextInfo = "TextInfo";

    /// <summary>The 'TextTooltip' variation.</summary>
    public static readonly StringName TextTooltip = "TextTooltip";

    /// <summary>The 'TextShortcut' variation.</summary>
    public static readonly StringName TextShortcut = "TextShortcut";

    /// <summary>The 'GapHair' variation.</summary>
    public static readonly StringName GapHair = "GapHair";

    /// <summary>The 'GapXs' variation.</summary>
    public static readonly StringName GapXs = "GapXs";

    /// <summary>The 'GapSm' variation.</summary>
    public static readonly StringName GapSm = "GapSm";

    /// <summary>The 'GapMd' variation.</summary>
    public static readonly StringName GapMd = "GapMd";

    /// <summary>The 'GapLg' variation.</summary>
    public static readonly StringName GapLg = "GapLg";

    /// <summary>The 'GapXl' variation.</summary>
    public static readonly StringName GapXl = "GapXl";

    /// <summary>The 'GapXxl' variation.</summary>
    public static readonly StringName GapXxl = "GapXxl";

    /// <summary>The 'GridGap' variation.</summary>
    public static readonly StringName GridGap = "GridGap";

    /// <summary>The 'FlowGap' HFlowContainer variation.</summary>
    public static readonly StringName FlowGap = "FlowGap";

    /// <summary>The 'FlowGapXs' variation.</summary>
    public static readonly StringName FlowGapXs = "FlowGapXs";

    /// <summary>The 'FlowGapSm' variation.</summary>
    public static readonly StringName FlowGapSm = "FlowGapSm";
}
