/*
 * Turns a set of display preferences into one Godot Theme for the whole scene. Build resolves the
 * preferences once into a ThemeSpec and packs that spec, the fonts and the colour-vision palette's
 * positive and negative colours into a Kit. Every styling step reads spacing, font sizes and
 * semantic colours from that one Kit. The steps run in a fixed order because a later Set call on
 * the same item name and type replaces an earlier one. Toggle buttons, chips, number text and
 * badge text each rely on this to override what a shared helper wrote before them.
 */
using AlteTor.App.Theming;
using AlteTor.Contracts.Design.Tokens;
using Godot;
using Color = Godot.Color;

namespace AlteTor.Game.Theme;

/// <summary>
/// The display preferences resolved into one Godot Theme. The scene root holds it;
/// every control styles from "which component is this", not a looked-up colour.
/// </summary>
public static class ThemeFactory
{
    public static Godot.Theme Build(ThemeOptions options, GameFonts fonts)
    {
        // Only fonts is checked here. Options goes straight to ThemeSpec.For, so what a null
        // options does is up to that method.
        ArgumentNullException.ThrowIfNull(fonts);

        // ONE resolution of the whole preferences set. The palette and the font scale
        // both read the same ThemeSpec.
        var spec = ThemeSpec.For(options);
        // The Kit is built once per Build and handed to every helper, so all controls in this
        // theme share one spec and one pair of positive and negative colours.
        var kit = new Kit(spec, fonts, Palette.For(spec.Options.ColorVision));
        // The default font and size cover any control type that no helper below styles explicitly.
        var theme = new Godot.Theme
        {
            DefaultFont = fonts.Sans(400),
            DefaultFontSize = spec.FontSize(TextStyle.Body),
        };

        // The semantic palette entries are stored first, under the Palette type name, for controls
        // that look them up by key rather than by control type.
        PaletteColours(theme, kit);
        // Theme constants are integers, so the blur permission is stored as a 1 or 0 flag under
        // the Surface type.
        theme.SetConstant(ThemeKeys.Blur, ThemeKeys.Surface, SurfaceRules.BlurAllowed(spec.Options) ? 1 : 0);

        // The order matters. Buttons must run before ShellControls and KitControls, which add
        // variations off "Button" and override some of its items. Inputs must run before
        // KitControls, whose InputStates adds the LineEdit hover box.
        Labels(theme, kit);
        Buttons(theme, kit);
        Inputs(theme, kit);
        Panels(theme, kit);
        Popups(theme, kit);

        ShellControls(theme, kit);
        // Scroll bars take no Kit, because their sizes are fixed pixel counts and their colours
        // come straight from GamePalette.
        ScrollBars(theme);
        KitControls(theme, kit);
        return theme;
    }

    /// <summary>
    /// The semantic colours every control reads, set in one place from the palette
    /// resolved for the preferences' colour-vision mode.
    /// </summary>
    private static void PaletteColours(Godot.Theme theme, Kit kit)
    {
        // Positive and negative come from the Kit, so they follow the colour-vision mode. Warning
        // and info come directly from GamePalette and are the same in every mode.
        theme.SetColor(ThemeKeys.Positive, ThemeKeys.Palette, kit.Positive);
        theme.SetColor(ThemeKeys.Negative, ThemeKeys.Palette, kit.Negative);
        theme.SetColor(ThemeKeys.Warning, ThemeKeys.Palette, GamePalette.Warning);
        theme.SetColor(ThemeKeys.Info, ThemeKeys.Palette, GamePalette.Info);
    }

    /// <summary>
    /// Adds the smaller controls of the shell: a heading text, a borderless icon button, and a chip
    /// button in its plain and selected forms.
    /// </summary>
    private static void ShellControls(Godot.Theme theme, Kit kit)
    {
        var spec = kit.Spec;
        var fonts = kit.Fonts;

        // TextHeading is registered here rather than in Labels, but TextVariation makes it a Label
        // variation just the same.
        TextVariation(theme, Variations.TextHeading, TextStyle.Heading, GamePalette.Text, kit);

        // Every shell control uses a 4px corner cut, half the 8px that Buttons uses.
        var rect = 4;

        theme.SetTypeVariation(Variations.ButtonIcon, "Button");
        // The icon button uses the same padding on both axes, so a square icon gets a square hit
        // area.
        var iconPad = spec.IconButtonPadding;
        ButtonStyle(theme, Variations.ButtonIcon, kit,
            cut: rect, padX: iconPad, padY: iconPad,
            normal: GamePalette.Transparent,
            hover: GamePalette.WithAlpha(GamePalette.Accent, 0.18f),
            pressed: GamePalette.WithAlpha(GamePalette.Accent, 0.32f),
            border: GamePalette.Transparent, text: GamePalette.Text, glow: false);
        // Icons on the icon button rest in the secondary text colour and brighten to full text
        // colour on hover, press and focus. They dim to muted when disabled.
        theme.SetColor("icon_normal_color", Variations.ButtonIcon, GamePalette.TextSecondary);
        theme.SetColor("icon_hover_color", Variations.ButtonIcon, GamePalette.Text);
        theme.SetColor("icon_pressed_color", Variations.ButtonIcon, GamePalette.Text);
        theme.SetColor("icon_hover_pressed_color", Variations.ButtonIcon, GamePalette.Text);
        theme.SetColor("icon_focus_color", Variations.ButtonIcon, GamePalette.Text);
        theme.SetColor("icon_disabled_color", Variations.ButtonIcon, GamePalette.TextMuted);

        var chipPad = spec.Space(8);
        // Integer division halves the 4-unit space. If Space(4) returned 5, the chip's vertical
        // padding would be 2, not 2.5.
        var chipPadY = spec.Space(4) / 2;
        theme.SetTypeVariation(Variations.ButtonChip, "Button");
        ButtonStyle(theme, Variations.ButtonChip, kit,
            cut: rect, padX: chipPad, padY: chipPadY,
            normal: GamePalette.Transparent,
            hover: GamePalette.WithAlpha(GamePalette.Accent, 0.16f),
            pressed: GamePalette.WithAlpha(GamePalette.Accent, 0.28f),
            border: GamePalette.Transparent, text: GamePalette.TextSecondary, glow: false);
        // These font settings must come after ButtonStyle, which has just set Sans(600) at body
        // size for this variation. The chip overrides both with caption size and weight 500.
        theme.SetFontSize("font_size", Variations.ButtonChip, spec.FontSize(TextStyle.Caption));
        theme.SetFont("font", Variations.ButtonChip, fonts.Sans(500));
        theme.SetColor("font_hover_color", Variations.ButtonChip, GamePalette.Text);
        theme.SetColor("icon_normal_color", Variations.ButtonChip, GamePalette.TextSecondary);
        theme.SetColor("icon_hover_color", Variations.ButtonChip, GamePalette.Text);

        theme.SetTypeVariation(Variations.ButtonChipSelected, "Button");
        // The selected chip has a tinted fill even at rest and the ControlBorder outline, so it
        // stands apart from the transparent unselected chip next to it.
        ButtonStyle(theme, Variations.ButtonChipSelected, kit,
            cut: rect, padX: chipPad, padY: chipPadY,
            normal: GamePalette.WithAlpha(GamePalette.Accent, 0.22f),
            hover: GamePalette.WithAlpha(GamePalette.Accent, 0.30f),
            pressed: GamePalette.WithAlpha(GamePalette.Accent, 0.36f),
            border: GamePalette.ControlBorder, text: GamePalette.Text, glow: false);
        // As with the plain chip, this overrides ButtonStyle's font. The selected chip uses weight
        // 600 to the plain chip's 500.
        theme.SetFontSize("font_size", Variations.ButtonChipSelected, spec.FontSize(TextStyle.Caption));
        theme.SetFont("font", Variations.ButtonChipSelected, fonts.Sans(600));

        // A button's own font size never reaches its icon, so the icon width is capped
        // here for every button.
        theme.SetConstant("icon_max_width", "Button", 18);
    }

    /// <summary>
    /// Thin scroll bars whose grabber widens while hovered or dragged.
    /// </summary>
    private static void ScrollBars(Godot.Theme theme)
    {
        // Both bar orientations get the same five boxes, differing only in which axis the margins
        // pad.
        foreach (var name in new[] { "VScrollBar", "HScrollBar" })
        {
            // The local Bar function captures this flag, so each pass of the loop builds boxes for
            // its own orientation.
            var vertical = name == "VScrollBar";
            // Builds a rounded bar whose cross-axis thickness comes from its content margins, half
            // on each side. A thickness of 6 gives 3px left and 3px right on a vertical bar, and
            // 3px top and bottom on a horizontal one.
            StyleBoxFlat Bar(Color colour, int thickness)
            {
                var bar = new StyleBoxFlat { BgColor = colour, AntiAliasing = true };
                bar.SetCornerRadiusAll(3);
                if (vertical)
                {
                    bar.ContentMarginLeft = thickness / 2f;
                    bar.ContentMarginRight = thickness / 2f;
                }
                else
                {
                    bar.ContentMarginTop = thickness / 2f;
                    bar.ContentMarginBottom = thickness / 2f;
                }
                return bar;
            }

            // The track looks the same focused or not, so the bar does not change when it takes
            // keyboard focus.
            theme.SetStylebox("scroll", name, Bar(GamePalette.WithAlpha(GamePalette.Line, 0.25f), 6));
            theme.SetStylebox("scroll_focus", name, Bar(GamePalette.WithAlpha(GamePalette.Line, 0.25f), 6));
            // The grabber is 6px at rest and 10px when highlighted or pressed, which is how it
            // widens under the cursor.
            theme.SetStylebox("grabber", name, Bar(GamePalette.TextMuted, 6));
            theme.SetStylebox("grabber_highlight", name, Bar(GamePalette.TextSecondary, 10));
            theme.SetStylebox("grabber_pressed", name, Bar(GamePalette.Text, 10));
        }
    }

    private static void Labels(Godot.Theme theme, Kit kit)
    {
        // A label the theme never typed read as white at Godot's default size.
        theme.SetColor("font_color", "Label", GamePalette.Text);
        // Plain labels take body size from the spec, which scales with the preferences.
        theme.SetFontSize("font_size", "Label", kit.Spec.FontSize(TextStyle.Body));

        TextVariation(theme, Variations.TextDisplay, TextStyle.Display, GamePalette.Text, kit);
        TextVariation(theme, Variations.TextTitle, TextStyle.Title, GamePalette.Text, kit);
        TextVariation(theme, Variations.TextBody, TextStyle.Body, GamePalette.Text, kit);
        TextVariation(theme, Variations.TextLabel, TextStyle.Caption, GamePalette.TextSecondary, kit);
        TextVariation(theme, Variations.TextMono, TextStyle.Mono, GamePalette.TextSecondary, kit);
        TextVariation(theme, Variations.TextCaption, TextStyle.Caption, GamePalette.TextMuted, kit);
        // TextNumber begins as body text, and the next line swaps its font for the Sans variant
        // requested with a second argument of true, at the body token's weight. That SetFont must
        // come after TextVariation, or TextVariation's font would replace it.
        TextVariation(theme, Variations.TextNumber, TextStyle.Body, GamePalette.Text, kit);
        theme.SetFont("font", Variations.TextNumber,
            kit.Fonts.Sans(ThemeSpec.Token(TextStyle.Body).Weight, true));
    }

    /// <summary>
    /// One label variation, its font, size and colour. The colour is explicit because a
    /// type variation reads the theme, not the type it inherits from, so a distinction
    /// made by colour would otherwise flip to the white almost every tier uses.
    /// </summary>
    private static void TextVariation(Godot.Theme theme, StringName name, TextStyle style, Color color, Kit kit)
    {
        // Registers the name as a Label variation, so a Label whose theme_type_variation is this
        // name picks up the three items set below.
        theme.SetTypeVariation(name, "Label");
        theme.SetFont("font", name, kit.Fonts.For(style));
        theme.SetFontSize("font_size", name, kit.Spec.FontSize(style));
        theme.SetColor("font_color", name, color);
    }

    /// <summary>
    /// Styles the base Button type and three variations on it. All four share an 8px cut and the
    /// same padding, so they line up in a row.
    /// </summary>
    private static void Buttons(Godot.Theme theme, Kit kit)
    {
        var spec = kit.Spec;
        var cut = 8;
        var padX = spec.Space(16);
        var padY = spec.Space(4);

        // "Button" is styled without SetTypeVariation because it is Godot's own type name, not a
        // variation.
        ButtonStyle(theme, "Button", kit, cut, padX, padY,
            normal: GamePalette.WithAlpha(GamePalette.Accent, 0.12f),
            hover: GamePalette.WithAlpha(GamePalette.Accent, 0.26f),
            pressed: GamePalette.WithAlpha(GamePalette.Accent, 0.36f),
            border: GamePalette.ControlBorder, text: GamePalette.Text);

        theme.SetTypeVariation(Variations.ButtonPrimary, "Button");
        // The primary button is solid accent with OnAccent text. It is the only button here with
        // glow. On hover it turns the text colour, and when pressed the secondary text colour.
        ButtonStyle(theme, Variations.ButtonPrimary, kit, cut, padX, padY,
            normal: GamePalette.Accent, hover: GamePalette.Text,
            pressed: GamePalette.TextSecondary, border: GamePalette.Accent,
            text: GamePalette.OnAccent, glow: true);

        theme.SetTypeVariation(Variations.ButtonGhost, "Button");
        ButtonStyle(theme, Variations.ButtonGhost, kit, cut, padX, padY,
            normal: GamePalette.Transparent,
            hover: GamePalette.WithAlpha(GamePalette.Accent, 0.16f),
            pressed: GamePalette.WithAlpha(GamePalette.Accent, 0.28f),
            border: GamePalette.Transparent, text: GamePalette.Text);

        theme.SetTypeVariation(Variations.ButtonDanger, "Button");
        // The danger button tints by the Kit's negative colour, so its red follows the
        // colour-vision mode like the other negative cues.
        ButtonStyle(theme, Variations.ButtonDanger, kit, cut, padX, padY,
            normal: GamePalette.WithAlpha(kit.Negative, 0.14f),
            hover: GamePalette.WithAlpha(kit.Negative, 0.28f),
            pressed: GamePalette.WithAlpha(kit.Negative, 0.40f),
            border: kit.Negative, text: GamePalette.Text);
    }

    /// <summary>
    /// Writes one button type's full set of states: frame boxes, focus ring, font, text colours and
    /// icon gap. Callers that need a different font, size or pressed box override those items after
    /// this returns.
    /// </summary>
    private static void ButtonStyle(
        Godot.Theme theme, StringName type, Kit kit, int cut, int padX, int padY,
        Color normal, Color hover, Color pressed, Color border, Color text, bool glow = false)
    {
        // Normal, hover and pressed differ only in fill. The border colour, 1px width, cut,
        // padding and glow are the same for each.
        theme.SetStylebox("normal", type, Framed(normal, border, 1, cut, padX, padY, glow));
        theme.SetStylebox("hover", type, Framed(hover, border, 1, cut, padX, padY, glow));
        theme.SetStylebox("pressed", type, Framed(pressed, border, 1, cut, padX, padY, glow));
        // Hover-pressed reuses the pressed fill, so a held button does not change when the cursor
        // moves over it.
        theme.SetStylebox("hover_pressed", type, Framed(pressed, border, 1, cut, padX, padY, glow));
        // Disabled uses Box rather than Framed, so it never glows or shows corner ticks, even on
        // the primary button. Its fill and border are washes of the muted text colour.
        theme.SetStylebox("disabled", type,
            Box(GamePalette.WithAlpha(GamePalette.TextMuted, 0.12f),
                GamePalette.WithAlpha(GamePalette.TextMuted, 0.40f), 1, cut, padX, padY));
        theme.SetStylebox("focus", type, FocusRing(kit.Spec, cut));

        theme.SetFont("font", type, kit.Fonts.Sans(600));
        theme.SetFontSize("font_size", type, kit.Spec.FontSize(TextStyle.Body));
        // Five of the six text colours share the caller's colour, and only the disabled state
        // differs.
        foreach (var colour in new[] { "font_color", "font_hover_color", "font_pressed_color",
                                       "font_hover_pressed_color", "font_focus_color" })
        {
            theme.SetColor(colour, type, text);
        }
        theme.SetColor("font_disabled_color", type, GamePalette.TextMuted);
        theme.SetConstant("h_separation", type, kit.Spec.Space(8));
    }

    private static void Inputs(Godot.Theme theme, Kit kit)
    {
        var spec = kit.Spec;
        var cut = 8;
        // Inputs pad 12 units across and 4 down, against 16 and 4 for buttons, with the same 8px
        // cut.
        var padX = spec.Space(12);
        var padY = spec.Space(4);

        // An editable field has the raised surface and a muted border. Read-only swaps to the
        // plain surface and the line colour, so it reads as flatter.
        theme.SetStylebox("normal", "LineEdit", Box(GamePalette.SurfaceOverStage, GamePalette.TextMuted, 1, cut, padX, padY));
        theme.SetStylebox("focus", "LineEdit", FocusRing(spec, cut));
        theme.SetStylebox("read_only", "LineEdit", Box(GamePalette.Surface, GamePalette.Line, 1, cut, padX, padY));
        theme.SetColor("font_color", "LineEdit", GamePalette.Text);
        theme.SetColor("font_placeholder_color", "LineEdit", GamePalette.TextMuted);
        theme.SetColor("caret_color", "LineEdit", GamePalette.Accent);
        theme.SetColor("selection_color", "LineEdit", GamePalette.WithAlpha(GamePalette.Accent, 0.35f));
        // LineEdit's minimum width is 4 characters. CodeBoxes overrides this to 1 for its
        // single-character variations.
        theme.SetConstant("minimum_character_width", "LineEdit", 4);
        theme.SetFontSize("font_size", "LineEdit", spec.FontSize(TextStyle.Body));

        theme.SetStylebox("normal", "TextEdit", Box(GamePalette.SurfaceOverStage, GamePalette.TextMuted, 1, cut, padX, padY));
        theme.SetStylebox("focus", "TextEdit", FocusRing(spec, cut));
        theme.SetStylebox("read_only", "TextEdit", Box(GamePalette.Surface, GamePalette.Line, 1, cut, padX, padY));
        theme.SetColor("font_color", "TextEdit", GamePalette.Text);
        theme.SetColor("font_readonly_color", "TextEdit", GamePalette.TextSecondary);
        theme.SetColor("font_placeholder_color", "TextEdit", GamePalette.TextMuted);
        theme.SetColor("caret_color", "TextEdit", GamePalette.Accent);
        theme.SetColor("selection_color", "TextEdit", GamePalette.WithAlpha(GamePalette.Accent, 0.35f));
        // TextEdit's own background colour is made transparent so it adds nothing over the
        // stylebox fill.
        theme.SetColor("background_color", "TextEdit", GamePalette.Transparent);
        theme.SetFontSize("font_size", "TextEdit", spec.FontSize(TextStyle.Body));
    }

    private static void Panels(Godot.Theme theme, Kit kit)
    {
        var spec = kit.Spec;
        // One HoloStyleBox object backs both Panel and PanelContainer. A StyleBox is a
        // reference-type resource, so a change to one changes both. It has a 14px cut, 24-unit
        // padding on every side and accent corner ticks.
        var panel = Framed(GamePalette.SurfaceOverStage, GamePalette.LineStrong, 1, 14,
            spec.Space(24), spec.Space(24), glow: false, brackets: true);
        theme.SetStylebox("panel", "PanelContainer", panel);
        theme.SetStylebox("panel", "Panel", panel);

        // The horizontal and vertical separators are both 1px lines in the strong line colour,
        // spaced 8 units apart.
        var sep = new StyleBoxLine { Color = GamePalette.LineStrong, Thickness = 1 };
        theme.SetStylebox("separator", "HSeparator", sep);
        theme.SetConstant("separation", "HSeparator", spec.Space(8));

        var vsep = new StyleBoxLine { Color = GamePalette.LineStrong, Thickness = 1, Vertical = true };
        theme.SetStylebox("separator", "VSeparator", vsep);
        theme.SetConstant("separation", "VSeparator", spec.Space(8));
    }

    private static void Popups(Godot.Theme theme, Kit kit)
    {
        var spec = kit.Spec;
        // WithAlpha(..., 1) makes the surface fully opaque so the popup hides whatever lies
        // beneath it. The same box serves both tooltips and popup menus.
        var popup = Box(GamePalette.WithAlpha(GamePalette.SurfaceOverStage, 1), GamePalette.WithAlpha(GamePalette.Accent, 0.45f),
            1, 8, spec.Space(8), spec.Space(4));
        theme.SetStylebox("panel", "TooltipPanel", popup);
        theme.SetColor("font_color", "TooltipLabel", GamePalette.Text);
        theme.SetFontSize("font_size", "TooltipLabel", spec.FontSize(TextStyle.Caption));

        theme.SetStylebox("panel", "PopupMenu", popup);
        theme.SetColor("font_color", "PopupMenu", GamePalette.Text);
        theme.SetColor("font_hover_color", "PopupMenu", GamePalette.Text);
        // A border width of 0 makes Box use a transparent border, and a cut and padding of 0 let
        // the hover fill cover the whole row.
        theme.SetStylebox("hover", "PopupMenu", Box(GamePalette.WithAlpha(GamePalette.Accent, 0.25f), GamePalette.Transparent, 0, 0, 0, 0));
    }

    /// <summary>
    /// Clipped top-left and bottom-right, which is what makes a black frame read as a
    /// chamfer.
    /// </summary>
    public static HoloStyleBox Box(Color fill, Color border, int borderWidth, int cut, int padX, int padY) => new()
    {
        Fill = fill,
        Border = borderWidth > 0 ? border : GamePalette.Transparent,
        BorderWidth = Math.Max(borderWidth, 1),
        Cut = Corners.TopLeft | Corners.BottomRight,
        CutSize = cut,
        ContentMarginLeft = padX,
        ContentMarginRight = padX,
        ContentMarginTop = padY,
        ContentMarginBottom = padY,
    };

    /// <summary>
    /// An ordinary rounded rectangle, for the chrome that is not the holographic language,
    /// rounded only at the top-left and bottom-right.
    ///
    /// Detail 1 draws one segment per corner; anti-aliasing gives the hairline a soft edge.
    /// </summary>
    public static StyleBoxFlat Chamfer(Color fill, Color border, int borderWidth, int cut, int padX, int padY)
    {
        // With CornerDetail 1, each rounded corner is drawn as a single straight segment. The cut
        // then reads as a diagonal chamfer instead of a curve.
        var box = new StyleBoxFlat
        {
            BgColor = fill, BorderColor = border,
            CornerDetail = 1, AntiAliasing = true,
            ContentMarginLeft = padX, ContentMarginRight = padX,
            ContentMarginTop = padY, ContentMarginBottom = padY,
        };
        box.SetBorderWidthAll(borderWidth);
        // Only the top-left and bottom-right corners take the cut. This matches the corners Box
        // clips.
        box.CornerRadiusTopLeft = cut;
        box.CornerRadiusBottomRight = cut;
        return box;
    }

    /// <summary>
    /// The keyboard focus ring: a 2px accent outline drawn just outside the control,
    /// with no fill.
    /// </summary>
    private static StyleBoxFlat FocusRing(ThemeSpec spec, int cut)
    {
        // The ring is a Chamfer with a 2px accent border and no padding, so it can be laid over
        // any control with the same cut.
        var ring = Chamfer(GamePalette.Transparent, GamePalette.Accent, 2, cut, 0, 0);
        // Turning off DrawCenter leaves only the border, and the control underneath stays visible.
        ring.DrawCenter = false;
        // The 2px expand margins push the ring outward on all sides, so it is drawn just outside
        // the control instead of over its edge.
        ring.ExpandMarginLeft = 2;
        ring.ExpandMarginRight = 2;
        ring.ExpandMarginTop = 2;
        ring.ExpandMarginBottom = 2;
        return ring;
    }

    /// <summary>
    /// A Box with two optional extras: a glow and accent corner ticks. With both flags false it is
    /// the same as Box.
    /// </summary>
    private static HoloStyleBox Framed(Color fill, Color border, int borderWidth, int cut, int padX, int padY,
                                       bool glow, bool brackets = false)
    {
        var box = Box(fill, border, borderWidth, cut, padX, padY);
        if (glow)
        {
            // The glow's alpha and radius come from the Glow.Button token. The alpha is cast to
            // float because WithAlpha takes a float.
            box.Glow = GamePalette.WithAlpha(GamePalette.Accent, (float)Glow.Button.Alpha);
            box.GlowSize = Glow.Button.Radius;
        }

        // Brackets mark the frame's corners with accent ticks.
        if (brackets)
        {
            box.Ticks = GamePalette.Accent;
        }

        return box;
    }

    /// <summary>
    /// The theme-owned surfaces that are NOT a Godot control type: the dividers, the
    /// gaps, the blocks of inline text, and the per-type colours the drawn controls
    /// read. They come from here so a size or a colour is answered in one place.
    /// </summary>
    private static void KitControls(Godot.Theme theme, Kit kit)
    {
        var spec = kit.Spec;

        theme.SetConstant(ThemeKeys.ControlHeight, ThemeKeys.Kit, spec.ControlHeight);
        // The hit target is a fixed 24px, unlike the control height just above it, which comes
        // from the spec.
        theme.SetConstant(ThemeKeys.HitTarget, ThemeKeys.Kit, 24);

        theme.SetConstant(ThemeKeys.Gap, ThemeKeys.Kit, spec.Space(4));

        // Integer arithmetic gives the code box size. A control height of 36 gives 45 wide and 54
        // tall, and 38 gives 47 wide (47.5 cut down) and 57 tall.
        theme.SetConstant(ThemeKeys.CodeBoxWidth, ThemeKeys.Kit, spec.ControlHeight * 5 / 4);
        theme.SetConstant(ThemeKeys.CodeBoxHeight, ThemeKeys.Kit, spec.ControlHeight * 3 / 2);

        Gaps(theme, kit);
        KitPalette(theme);
        ToggleButtons(theme, kit);
        MenuItems(theme, kit);
        SelectButtons(theme, kit);
        InputStates(theme, kit);
        CodeBoxes(theme, kit);
        Choices(theme, kit);
        Sliders(theme, kit);
        Progress(theme, kit);
        Links(theme, kit);
        Plates(theme, kit);
        Chips(theme, kit);
        KitText(theme, kit);
    }

    /// <summary>
    /// The gap types a layout picks between, one constant per size.
    /// </summary>
    private static void Gaps(Godot.Theme theme, Kit kit)
    {
        // Maps each gap name to a spacing value, for the rows below.
        var spec = kit.Spec;
        (StringName Name, int Value)[] rows =
        {
            (Variations.GapHair, Math.Max(1, spec.Space(4) / 2)),
            (Variations.GapXs, spec.Space(4)),
            (Variations.GapSm, spec.Space(8)),
            (Variations.GapMd, spec.Space(12)),
            (Variations.GapLg, spec.Space(16)),
            (Variations.GapXl, spec.Space(24)),
            (Variations.GapXxl, spec.Space(32)),
        };
        // Each gap becomes a BoxContainer variation, so the same name works on both VBoxContainer
        // and HBoxContainer.
        foreach (var (name, value) in rows)
        {
            theme.SetTypeVariation(name, "BoxContainer");
            theme.SetConstant("separation", name, value);
        }

        theme.SetTypeVariation(Variations.GridGap, "GridContainer");
        // Grid and flow gaps set the horizontal and vertical spacing separately. The grid gap is
        // 12 units across and 8 down.
        theme.SetConstant("h_separation", Variations.GridGap, spec.Space(12));
        theme.SetConstant("v_separation", Variations.GridGap, spec.Space(8));

        theme.SetTypeVariation(Variations.FlowGap, "FlowContainer");
        theme.SetConstant("h_separation", Variations.FlowGap, spec.Space(16));
        theme.SetConstant("v_separation", Variations.FlowGap, spec.Space(8));

        theme.SetTypeVariation(Variations.FlowGapXs, "FlowContainer");
        theme.SetConstant("h_separation", Variations.FlowGapXs, spec.Space(4));
        theme.SetConstant("v_separation", Variations.FlowGapXs, spec.Space(4));

        theme.SetTypeVariation(Variations.FlowGapSm, "FlowContainer");
        theme.SetConstant("h_separation", Variations.FlowGapSm, spec.Space(8));
        theme.SetConstant("v_separation", Variations.FlowGapSm, spec.Space(4));
    }

    /// <summary>
    /// The palette entries that are the same fill everywhere they are used: a row under
    /// the cursor is this fill in every theme, so every row picks it up here rather than
    /// restating the colour per surface.
    /// </summary>
    private static void KitPalette(Godot.Theme theme)
    {
        // The highlight comes from the Highlight property, so the palette entry and the menu rows'
        // hover and focus fills always have the same colour.
        theme.SetColor(ThemeKeys.Highlight, ThemeKeys.Palette, Highlight);
        // The scrim is the background colour at 60% alpha, which leaves what lies behind it
        // faintly visible.
        theme.SetColor(ThemeKeys.Scrim, ThemeKeys.Palette, GamePalette.WithAlpha(GamePalette.Background, 0.6f));
        theme.SetColor(ThemeKeys.Skeleton, ThemeKeys.Palette, GamePalette.WithAlpha(GamePalette.TextMuted, 0.22f));
        theme.SetColor(ThemeKeys.Accent, ThemeKeys.Palette, GamePalette.Accent);
        theme.SetColor(ThemeKeys.Muted, ThemeKeys.Palette, GamePalette.TextMuted);
    }

    /// <summary>
    /// Being expression-bodied, this builds a new Color on each read. Every reader gets the accent
    /// at 22% alpha.
    /// </summary>
    private static Color Highlight => GamePalette.WithAlpha(GamePalette.Accent, 0.22f);

    /// <summary>
    /// A toolbar toggle keeps the ordinary button fill, and while pressed takes a
    /// stronger fill and a 2px accent border.
    /// </summary>
    private static void ToggleButtons(Godot.Theme theme, Kit kit)
    {
        var spec = kit.Spec;
        var padY = spec.Space(4);
        var padX = spec.Space(16);
        var cut = 8;

        theme.SetTypeVariation(Variations.ButtonToggle, "Button");
        // ButtonStyle first writes the full ordinary button set. The two SetStylebox calls below
        // then replace only pressed and hover-pressed, so they must come after this call.
        ButtonStyle(theme, Variations.ButtonToggle, kit, cut, padX, padY,
            normal: GamePalette.WithAlpha(GamePalette.Accent, 0.12f),
            hover: GamePalette.WithAlpha(GamePalette.Accent, 0.26f),
            pressed: GamePalette.WithAlpha(GamePalette.Accent, 0.36f),
            border: GamePalette.ControlBorder,
            text: GamePalette.Text);

        // The pressed toggle gets a 2px accent border, while every other state keeps the 1px
        // ControlBorder. Its hover-pressed fill of 42% is heavier than pressed at 34%.
        var pressed = Box(GamePalette.WithAlpha(GamePalette.Accent, 0.34f), GamePalette.Accent, 2, cut, padX, padY);
        theme.SetStylebox("pressed", Variations.ButtonToggle, pressed);
        theme.SetStylebox("hover_pressed", Variations.ButtonToggle,
            Box(GamePalette.WithAlpha(GamePalette.Accent, 0.42f), GamePalette.Accent, 2, cut, padX, padY));
    }

    /// <summary>
    /// A menu row: transparent until the cursor lights it, with a 2px accent bar on the
    /// left edge while it holds the focus.
    /// </summary>
    private static void MenuItems(Godot.Theme theme, Kit kit)
    {
        var spec = kit.Spec;
        var padX = spec.Space(8);
        var padY = spec.Space(4);

        // Builds one row box. Only the left border is ever wider than 0, and its width is the bar
        // passed in. Every state except focus passes 0, so only focus shows the accent bar.
        StyleBoxFlat Row(Color fill, int bar) => new()
        {
            BgColor = fill,
            BorderColor = GamePalette.Accent,
            BorderWidthLeft = bar,
            ContentMarginLeft = padX, ContentMarginRight = padX,
            ContentMarginTop = padY, ContentMarginBottom = padY,
        };

        var type = Variations.MenuItem;
        theme.SetTypeVariation(type, "Button");
        theme.SetStylebox("normal", type, Row(GamePalette.Transparent, 0));
        // Hover and focus share the Highlight fill, so a row lit by the mouse and one reached by
        // keyboard look the same apart from the focus bar.
        theme.SetStylebox("hover", type, Row(Highlight, 0));
        theme.SetStylebox("pressed", type, Row(GamePalette.WithAlpha(GamePalette.Accent, 0.32f), 0));
        theme.SetStylebox("hover_pressed", type, Row(GamePalette.WithAlpha(GamePalette.Accent, 0.32f), 0));
        // A disabled row keeps the transparent resting fill. Only the muted text and icon colours
        // below mark it as disabled.
        theme.SetStylebox("disabled", type, Row(GamePalette.Transparent, 0));
        theme.SetStylebox("focus", type, Row(Highlight, 2));

        // Menu rows use regular weight 400, against 600 for ordinary buttons.
        theme.SetFont("font", type, kit.Fonts.Sans(400));
        theme.SetFontSize("font_size", type, spec.FontSize(TextStyle.Body));
        foreach (var colour in new[] { "font_color", "font_hover_color", "font_pressed_color",
                                       "font_hover_pressed_color", "font_focus_color" })
        {
            theme.SetColor(colour, type, GamePalette.Text);
        }
        theme.SetColor("font_disabled_color", type, GamePalette.TextMuted);
        // Icons rest in the secondary colour, brighten to the text colour on hover, focus and
        // press, and dim to muted when disabled.
        theme.SetColor("icon_normal_color", type, GamePalette.TextSecondary);
        theme.SetColor("icon_hover_color", type, GamePalette.Text);
        theme.SetColor("icon_focus_color", type, GamePalette.Text);
        theme.SetColor("icon_pressed_color", type, GamePalette.Text);
        theme.SetColor("icon_disabled_color", type, GamePalette.TextMuted);
        theme.SetConstant("h_separation", type, spec.Space(8));
    }

    /// <summary>
    /// A single-valued picker: the input's panel behind it, and the ACCENT line while
    /// open, so it reads as the one that is active.
    /// </summary>
    private static void SelectButtons(Godot.Theme theme, Kit kit)
    {
        var spec = kit.Spec;
        var cut = 8;
        var padX = spec.Space(12);
        var padY = spec.Space(4);
        var type = Variations.SelectButton;

        theme.SetTypeVariation(type, "Button");
        // The fill is the input surface in every active state, and only the border colour changes:
        // muted at rest, secondary on hover, accent when pressed.
        theme.SetStylebox("normal", type, Box(GamePalette.SurfaceOverStage, GamePalette.TextMuted, 1, cut, padX, padY));
        theme.SetStylebox("hover", type, Box(GamePalette.SurfaceOverStage, GamePalette.TextSecondary, 1, cut, padX, padY));
        theme.SetStylebox("pressed", type, Box(GamePalette.SurfaceOverStage, GamePalette.Accent, 1, cut, padX, padY));
        theme.SetStylebox("hover_pressed", type, Box(GamePalette.SurfaceOverStage, GamePalette.Accent, 1, cut, padX, padY));
        // Disabled uses the read-only input look, the plain surface with a line-colour border.
        theme.SetStylebox("disabled", type, Box(GamePalette.Surface, GamePalette.Line, 1, cut, padX, padY));
        theme.SetStylebox("focus", type, FocusRing(spec, cut));

        theme.SetFont("font", type, kit.Fonts.Sans(400));
        theme.SetFontSize("font_size", type, spec.FontSize(TextStyle.Body));
        foreach (var colour in new[]
        {
            "font_color", "font_hover_color", "font_pressed_color", "font_hover_pressed_color", "font_focus_color",
        })
        {
            theme.SetColor(colour, type, GamePalette.Text);
        }
        theme.SetColor("font_disabled_color", type, GamePalette.TextMuted);
        theme.SetColor("icon_normal_color", type, GamePalette.TextSecondary);
        theme.SetColor("icon_hover_color", type, GamePalette.Text);
        theme.SetColor("icon_pressed_color", type, GamePalette.Text);
        theme.SetColor("icon_disabled_color", type, GamePalette.TextMuted);
        theme.SetConstant("h_separation", type, spec.Space(8));
    }

    private static void InputStates(Godot.Theme theme, Kit kit)
    {
        var spec = kit.Spec;
        var cut = 8;
        var padX = spec.Space(12);
        var padY = spec.Space(4);

        // Inputs set no hover box for LineEdit, so this adds one, raising the border from muted to
        // secondary under the cursor.
        theme.SetStylebox("hover", "LineEdit", Box(GamePalette.SurfaceOverStage, GamePalette.TextSecondary, 1, cut, padX, padY));

        theme.SetTypeVariation(Variations.InputError, "LineEdit");
        // The error field keeps the ordinary field's fill but draws a 2px border in the Kit's
        // negative colour on both normal and hover, so the error stays visible under the cursor.
        theme.SetStylebox("normal", Variations.InputError, Box(GamePalette.SurfaceOverStage, kit.Negative, 2, cut, padX, padY));
        theme.SetStylebox("hover", Variations.InputError, Box(GamePalette.SurfaceOverStage, kit.Negative, 2, cut, padX, padY));

        theme.SetTypeVariation(Variations.TextAreaError, "TextEdit");
        // The text area error variation sets only its normal box, not a hover box.
        theme.SetStylebox("normal", Variations.TextAreaError, Box(GamePalette.SurfaceOverStage, kit.Negative, 2, cut, padX, padY));
    }

    /// <summary>
    /// Single-character boxes of a code entry, in a bold monospaced font, with an
    /// error version drawn with a 2px negative border.
    /// </summary>
    private static void CodeBoxes(Godot.Theme theme, Kit kit)
    {
        var spec = kit.Spec;
        var cut = 4;
        var padX = spec.Space(4);
        var padY = spec.Space(4);
        (StringName Name, Color Border, int Width)[] rows =
        {
            (Variations.CodeBox, GamePalette.TextMuted, 1),
            (Variations.CodeBoxError, kit.Negative, 2),
        };
        // The plain and error code boxes share all items except the border colour and width, which
        // come from the row.
        foreach (var (name, border, width) in rows)
        {
            theme.SetTypeVariation(name, "LineEdit");
            theme.SetStylebox("normal", name, Box(GamePalette.SurfaceOverStage, border, width, cut, padX, padY));
            // Only the error row, with width 2, keeps its negative border on hover. The plain row,
            // with width 1, lights to the secondary colour like any other field.
            theme.SetStylebox("hover", name,
                Box(GamePalette.SurfaceOverStage, width > 1 ? border : GamePalette.TextSecondary, width, cut, padX, padY));
            theme.SetStylebox("focus", name, FocusRing(spec, cut));
            theme.SetStylebox("read_only", name, Box(GamePalette.Surface, GamePalette.Line, 1, cut, padX, padY));
            // Code boxes use a bold weight-700 mono font at title size, and a one-character
            // minimum width.
            theme.SetFont("font", name, kit.Fonts.Mono(700));
            theme.SetFontSize("font_size", name, spec.FontSize(TextStyle.Title));
            theme.SetConstant("minimum_character_width", name, 1);
        }
    }

    /// <summary>
    /// Check boxes and switches: no frame, a faint accent wash on hover, and the marks
    /// for every state.
    /// </summary>
    private static void Choices(Godot.Theme theme, Kit kit)
    {
        var spec = kit.Spec;
        var padX = spec.Space(4);
        // Integer division halves the 4-unit space, as in the chip padding.
        var padY = spec.Space(4) / 2;
        var cut = 4;
        foreach (var type in new[] { "CheckBox", "CheckButton" })
        {
            // Border width 0 makes Box use a transparent border, so these controls show no frame.
            // The normal box is shared by the pressed and disabled states, and the hover box by
            // hover-pressed.
            var normal = Box(GamePalette.Transparent, GamePalette.Transparent, 0, cut, padX, padY);
            var hover = Box(GamePalette.WithAlpha(GamePalette.Accent, 0.1f), GamePalette.Transparent, 0, cut, padX, padY);
            theme.SetStylebox("normal", type, normal);
            theme.SetStylebox("pressed", type, normal);
            theme.SetStylebox("disabled", type, normal);
            theme.SetStylebox("hover", type, hover);
            theme.SetStylebox("hover_pressed", type, hover);
            theme.SetStylebox("focus", type, FocusRing(spec, cut));

            theme.SetFont("font", type, kit.Fonts.Sans(400));
            theme.SetFontSize("font_size", type, spec.FontSize(TextStyle.Body));
            foreach (var colour in new[] { "font_color", "font_hover_color", "font_pressed_color",
                                           "font_hover_pressed_color", "font_focus_color" })
            {
                theme.SetColor(colour, type, GamePalette.Text);
            }
            theme.SetColor("font_disabled_color", type, GamePalette.TextMuted);
            theme.SetConstant("h_separation", type, spec.Space(8));
        }

        // The marks for each state a check box, a radio button and a switch can show,
        // the switch also in its mirrored form.
        theme.SetIcon("unchecked", "CheckBox", Marks.Get(Mark.CheckboxOff, MarkState.Normal));
        // The CheckBox type also holds the radio marks, because Godot draws the radio_ icons in
        // place of the check icons when a CheckBox belongs to a ButtonGroup.
        theme.SetIcon("checked", "CheckBox", Marks.Get(Mark.CheckboxOn, MarkState.Normal));
        theme.SetIcon("unchecked_disabled", "CheckBox", Marks.Get(Mark.CheckboxOff, MarkState.Disabled));
        theme.SetIcon("checked_disabled", "CheckBox", Marks.Get(Mark.CheckboxOn, MarkState.Disabled));

        theme.SetIcon("radio_unchecked", "CheckBox", Marks.Get(Mark.RadioOff, MarkState.Normal));
        theme.SetIcon("radio_checked", "CheckBox", Marks.Get(Mark.RadioOn, MarkState.Normal));
        theme.SetIcon("radio_unchecked_disabled", "CheckBox", Marks.Get(Mark.RadioOff, MarkState.Disabled));
        theme.SetIcon("radio_checked_disabled", "CheckBox", Marks.Get(Mark.RadioOn, MarkState.Disabled));

        // The empty suffix writes the ordinary switch icon names, and "_mirrored" writes the names
        // Godot uses for right-to-left layouts. Both get the same marks.
        foreach (var suffix in new[] { "", "_mirrored" })
        {
            theme.SetIcon("unchecked" + suffix, "CheckButton", Marks.Get(Mark.SwitchOff, MarkState.Normal));
            theme.SetIcon("checked" + suffix, "CheckButton", Marks.Get(Mark.SwitchOn, MarkState.Normal));
            theme.SetIcon("unchecked_disabled" + suffix, "CheckButton", Marks.Get(Mark.SwitchOff, MarkState.Disabled));
            theme.SetIcon("checked_disabled" + suffix, "CheckButton", Marks.Get(Mark.SwitchOn, MarkState.Disabled));
        }
    }

    private static void Sliders(Godot.Theme theme, Kit kit)
    {
        // A track's height comes from its 2px top and bottom content margins, with corners rounded
        // to 2px.
        StyleBoxFlat Track(Color colour)
        {
            var track = new StyleBoxFlat { BgColor = colour, AntiAliasing = true, ContentMarginTop = 2, ContentMarginBottom = 2 };
            track.SetCornerRadiusAll(2);
            return track;
        }

        // The slider track is muted. The grabber area, the part filled up to the grabber, is
        // accent whether highlighted or not.
        theme.SetStylebox("slider", "HSlider", Track(GamePalette.TextMuted));
        theme.SetStylebox("grabber_area", "HSlider", Track(GamePalette.Accent));
        theme.SetStylebox("grabber_area_highlight", "HSlider", Track(GamePalette.Accent));
        theme.SetIcon("grabber", "HSlider", Marks.Get(Mark.Grabber, MarkState.Normal));
        theme.SetIcon("grabber_highlight", "HSlider", Marks.Get(Mark.Grabber, MarkState.Hover));
        theme.SetIcon("grabber_disabled", "HSlider", Marks.Get(Mark.Grabber, MarkState.Disabled));
        // A non-zero center_grabber centres the grabber icon on the current value.
        theme.SetConstant("center_grabber", "HSlider", 1);

        theme.SetStylebox("focus", "HSlider", FocusRing(kit.Spec, 4));
    }

    /// <summary>
    /// A progress bar, its percentage label in the one text colour.
    /// </summary>
    private static void Progress(Godot.Theme theme, Kit kit)
    {
        // The background is a faint muted wash with a 1px muted border. Its 3px top and bottom
        // margins give the bar its height.
        var background = new StyleBoxFlat
        {
            BgColor = GamePalette.WithAlpha(GamePalette.TextMuted, 0.18f),
            BorderColor = GamePalette.TextMuted,
            ContentMarginTop = 3, ContentMarginBottom = 3,
            AntiAliasing = true,
        };
        background.SetBorderWidthAll(1);
        background.SetCornerRadiusAll(2);

        var fill = new StyleBoxFlat { BgColor = GamePalette.Accent, AntiAliasing = true };
        fill.SetCornerRadiusAll(2);

        theme.SetStylebox("background", "ProgressBar", background);
        theme.SetStylebox("fill", "ProgressBar", fill);
        // The percentage label uses the text colour at caption size.
        theme.SetColor("font_color", "ProgressBar", GamePalette.Text);
        theme.SetFontSize("font_size", "ProgressBar", kit.Spec.FontSize(TextStyle.Caption));
    }

    /// <summary>
    /// Links in the accent colour, turning to the text colour under the cursor, with a
    /// square focus ring.
    /// </summary>
    private static void Links(Godot.Theme theme, Kit kit)
    {
        // A link rests in the accent colour and keeps that colour when focused. The focus ring,
        // not a colour change, marks it as focused.
        theme.SetColor("font_color", "LinkButton", GamePalette.Accent);
        theme.SetColor("font_hover_color", "LinkButton", GamePalette.Text);
        theme.SetColor("font_hover_pressed_color", "LinkButton", GamePalette.Text);
        theme.SetColor("font_pressed_color", "LinkButton", GamePalette.TextSecondary);
        theme.SetColor("font_focus_color", "LinkButton", GamePalette.Accent);
        theme.SetColor("font_disabled_color", "LinkButton", GamePalette.TextMuted);
        // A cut of 0 gives the focus ring square corners.
        theme.SetStylebox("focus", "LinkButton", FocusRing(kit.Spec, 0));
        theme.SetFont("font", "LinkButton", kit.Fonts.Sans(500));
        theme.SetFontSize("font_size", "LinkButton", kit.Spec.FontSize(TextStyle.Body));
        theme.SetConstant("underline_spacing", "LinkButton", 2);
    }

    /// <summary>
    /// The boxes an alert, a dialog and a toast draw around their CONTENT.
    /// </summary>
    private static void Plates(Godot.Theme theme, Kit kit)
    {
        var spec = kit.Spec;
        // Toasts and the small plate use an 8px cut, dialogs a 14px cut like Panels, and alerts an
        // 8px cut.
        var rounded = 8;
        var panel = 14;
        var small = 8;
        // The fill is forced fully opaque, so content behind a toast or dialog does not show
        // through.
        var fill = GamePalette.WithAlpha(GamePalette.SurfaceOverStage, 1);

        // The plate wraps its CONTENT and NOTHING else.
        Plate(theme, Variations.PanelPlate,
              Box(fill, GamePalette.WithAlpha(GamePalette.Accent, 0.45f), 1, rounded, spec.Space(4), spec.Space(4)));
        Plate(theme, Variations.PanelToast,
              Box(fill, GamePalette.WithAlpha(GamePalette.Accent, 0.55f), 1, rounded, spec.Space(12), spec.Space(8)));
        // The dialog is the only plate drawn with Framed. Its brackets add accent corner ticks,
        // like the base panel.
        Plate(theme, Variations.PanelDialog,
              Framed(fill, GamePalette.LineStrong, 1, panel, spec.Space(16), spec.Space(16), glow: false, brackets: true));

        // The alert panels, their 1px border tinted by severity.
        (StringName Name, Color Accent)[] alerts =
        {
            (Variations.AlertInfo, GamePalette.Info),
            (Variations.AlertSuccess, kit.Positive),
            (Variations.AlertWarning, GamePalette.Warning),
            (Variations.AlertError, kit.Negative),
        };
        // Each alert has the same fill, cut and padding, and only the border colour differs by
        // severity. Success and error follow the colour-vision palette through the Kit.
        foreach (var (name, accent) in alerts)
        {
            Plate(theme, name, Box(GamePalette.SurfaceOverStage, accent, 1, small, spec.Space(12), spec.Space(8)));
        }
    }

    /// <summary>
    /// Registers a PanelContainer variation whose panel is the given box. The box can be a
    /// HoloStyleBox or any other StyleBox.
    /// </summary>
    private static void Plate(Godot.Theme theme, StringName type, StyleBox box)
    {
        theme.SetTypeVariation(type, "PanelContainer");
        theme.SetStylebox("panel", type, box);
    }

    /// <summary>
    /// Tags, badges, keycaps.
    /// </summary>
    private static void Chips(Godot.Theme theme, Kit kit)
    {
        var spec = kit.Spec;
        var cut = 4;

        // The border is a HAIRLINE.
        Plate(theme, Variations.Tag,
              Box(GamePalette.WithAlpha(GamePalette.Accent, 0.1f), GamePalette.LineStrong, 1, cut,
                  spec.Space(8), 1));
        // The badge is a solid accent with a matching border and no vertical padding. If Space(4)
        // returned 4, its horizontal padding would be 6.
        Plate(theme, Variations.Badge,
              Box(GamePalette.Accent, GamePalette.Accent, 1, cut, spec.Space(4) + 2, 0));
        // The keycap's horizontal padding is 2px less than an 8-unit space, with the same fixed
        // 1px vertical padding as the tag.
        Plate(theme, Variations.Kbd,
              Box(GamePalette.WithAlpha(GamePalette.Accent, 0.08f), GamePalette.TextMuted, 1, cut,
                  spec.Space(8) - 2, 1));
    }

    /// <summary>
    /// The text that sits inside the kit's chips, and the small state and hint texts.
    /// </summary>
    private static void KitText(Godot.Theme theme, Kit kit)
    {
        TextVariation(theme, Variations.TextTag, TextStyle.Caption, GamePalette.TextSecondary, kit);
        // Badge text uses OnAccent so it reads on the badge's solid accent fill. The next line
        // replaces the caption font with the weight-600 Sans variant requested with a second
        // argument of true.
        TextVariation(theme, Variations.TextBadge, TextStyle.Caption, GamePalette.OnAccent, kit);
        theme.SetFont("font", Variations.TextBadge, kit.Fonts.Sans(600, true));
        TextVariation(theme, Variations.TextKbd, TextStyle.Mono, GamePalette.Text, kit);

        // Hint, state, info, tooltip and shortcut texts, each one colour from the
        // semantic palette.
        TextVariation(theme, Variations.TextHint, TextStyle.Caption, GamePalette.TextMuted, kit);
        // Positive and negative text take the Kit's colours, so they follow the colour-vision
        // mode. Warning and info use the fixed GamePalette colours.
        TextVariation(theme, Variations.TextPositive, TextStyle.Caption, kit.Positive, kit);
        TextVariation(theme, Variations.TextNegative, TextStyle.Caption, kit.Negative, kit);
        TextVariation(theme, Variations.TextWarning, TextStyle.Caption, GamePalette.Warning, kit);
        TextVariation(theme, Variations.TextInfo, TextStyle.Caption, GamePalette.Info, kit);
        TextVariation(theme, Variations.TextTooltip, TextStyle.Caption, GamePalette.Text, kit);
        TextVariation(theme, Variations.TextShortcut, TextStyle.Mono, GamePalette.TextMuted, kit);
    }

    /// <summary>
    /// Holds what every helper needs from one Build call: the resolved spec, the fonts, and the two
    /// semantic colours converted to Godot colours.
    /// </summary>
    private sealed class Kit
    {
        public Kit(ThemeSpec spec, GameFonts fonts, Palette palette)
        {
            Spec = spec;
            Fonts = fonts;
            // The palette colours are converted with GamePalette.ToGodot once, here, so no helper
            // repeats the conversion.
            Positive = GamePalette.ToGodot(palette.Positive);
            Negative = GamePalette.ToGodot(palette.Negative);
        }

        public ThemeSpec Spec { get; }

        public GameFonts Fonts { get; }

        /// <summary>Under the preferences' own colour-vision mode, never a hardcoded green.</summary>
        public Color Positive { get; }

        /// <summary>
        /// Like Positive, this comes from the palette resolved for the preferences' colour-vision
        /// mode. It feeds the danger button, the error inputs and code boxes, the error alert and
        /// the negative text.
        /// </summary>
        public Color Negative { get; }
    }
}
