/*
 * Builds SVG markup for the interface's glyphs and state marks and rasterises it into Godot
 * textures, memoising each result in a static dictionary. Icons joins a shared 24-unit header to a
 * per-glyph body chosen by a switch and a closing tag, then scales the drawing to the requested
 * logical size. Panel badges reach it through For, which maps each PanelIcon onto the Icon of the
 * same name. Marks writes the palette colours and opacities into each element, choosing them from
 * the state, and wraps the result in a 16-pixel square or a 32-by-18 track. Both caches fill
 * lazily on first request and are never cleared.
 */
using System.Collections.Generic;
using System;
using Godot;

namespace AlteTor.Game.Theme;

// Icons are the glyphs the chrome paints — caption symbols, grab marks, panel badges. Each glyph is drawn white on a
// transparent ground so a single shared tint can recolour it, and each is rasterised once per logical size.
public static class Icons
{
    // The one SVG shape: a 24-unit view and exact integer pixel sizes.
    private const string Head = "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"24\" height=\"24\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"white\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\">";
    /// <summary>
    /// Spliced into one element, this overrides Head's fill="none" and stroke="white" so that shape
    /// paints as a solid white dot, such as the three points of More.
    /// </summary>
    private const string Dot = "fill=\"white\" stroke=\"none\"";

    /// <summary>
    /// Keyed on glyph and logical size, so one glyph at 16 and at 24 is held as two separate
    /// textures.
    /// </summary>
    private static readonly Dictionary<(Icon, int), DpiTexture> Cache = new();

    public static readonly int[] Sizes = { 16, 20, 24 };

    // One bitmap per glyph at each logical size. Asking again returns the same texture.
    public static Texture2D Get(Icon icon, int logicalSize)
    {
        // A hit hands back the stored instance, so repeated calls share one texture rather than
        // rasterising again.
        if (Cache.TryGetValue((icon, logicalSize), out var cached))
        {
            return cached;
        }

        // The scale maps the 24-unit drawing onto the logical size: a request for 16 gives 16/24 ≈
        // 0.667, so the 24-pixel SVG rasterises at 16 pixels, and 24 gives exactly 1.
        var texture = DpiTexture.CreateFromString(Svg(icon), logicalSize / 24f, 1f);
        // A width of zero or less counts as a failed draw. The cache is written only after this
        // check, so a failing glyph throws again on every request instead of handing out an empty
        // texture.
        if (texture.GetWidth() <= 0)
        {
            throw new InvalidOperationException($"The {icon} icon could not be drawn.");
        }

        Cache[(icon, logicalSize)] = texture;
        return texture;
    }

    // The glyph markup on its own, for a widget that rasterises the icon itself.
    public static string Svg(Icon icon)
    {
        // Head opens the svg element with the shared stroke defaults, and Body adds only shapes,
        // so each glyph becomes one complete document.
        return Head + Body(icon) + "</svg>";
    }

    // The badge glyph a panel declares.
    public static Icon For(AlteTor.App.Shell.PanelIcon icon)
    {
        // Any value outside the listed cases, such as an integer cast to PanelIcon, throws rather
        // than falling back to a default badge.
        return icon switch
        {
            AlteTor.App.Shell.PanelIcon.Attention => Icon.Attention,
            AlteTor.App.Shell.PanelIcon.List => Icon.List,
            AlteTor.App.Shell.PanelIcon.Bell => Icon.Bell,
            AlteTor.App.Shell.PanelIcon.Keyboard => Icon.Keyboard,
            AlteTor.App.Shell.PanelIcon.Planet => Icon.Planet,
            AlteTor.App.Shell.PanelIcon.Star => Icon.Star,
            AlteTor.App.Shell.PanelIcon.Settings => Icon.Settings,
            AlteTor.App.Shell.PanelIcon.Feedback => Icon.Feedback,
            AlteTor.App.Shell.PanelIcon.Unavailable => Icon.Unavailable,
            _ => throw new ArgumentOutOfRangeException(nameof(icon), icon, null),
        };
    }

    /// <summary>
    /// Returns inner elements only, in the 24-unit space. They inherit Head's white two-unit round
    /// stroke, so a shape needs Dot or its own fill attribute only when it should be solid.
    /// </summary>
    private static string Body(Icon icon)
    {
        switch (icon)
        {
            // caption buttons and window operations
            case Icon.Close: return "<path d=\"M6.5 6.5l11 11M17.5 6.5l-11 11\"/>";
            case Icon.Pin: return "<path d=\"M9 3.5h6l-1 5.5 3.5 3.5h-11L10 9z\"/><path d=\"M12 12.5V21\"/>";
            case Icon.Maximize: return "<path d=\"M4 9V4h5M20 9V4h-5M4 15v5h5M20 15v5h-5\"/>";
            // The back square is an open outline that ends where it meets the front square, so its
            // edges never cross the front square's interior.
            case Icon.Restore: return "<path d=\"M8.5 8V4.5h11v11H16\"/><path d=\"M4.5 8.5h11v11h-11z\"/>";
            case Icon.ChevronLeft: return "<path d=\"M14.5 6l-6 6 6 6\"/>";
            case Icon.ChevronRight: return "<path d=\"M9.5 6l6 6-6 6\"/>";
            case Icon.ChevronDown: return "<path d=\"M6 9.5l6 6 6-6\"/>";
            case Icon.ChevronUp: return "<path d=\"M6 14.5l6-6 6 6\"/>";
            case Icon.More: return $"<circle cx=\"12\" cy=\"5.5\" r=\"1.6\" {Dot}/><circle cx=\"12\" cy=\"12\" r=\"1.6\" {Dot}/><circle cx=\"12\" cy=\"18.5\" r=\"1.6\" {Dot}/>";
            case Icon.Help: return $"<circle cx=\"12\" cy=\"12\" r=\"9\"/><path d=\"M9.4 9.2a2.7 2.7 0 1 1 3.8 2.5c-.8.4-1.2 1-1.2 1.8v.6\"/><circle cx=\"12\" cy=\"17.2\" r=\"1.1\" {Dot}/>";
            case Icon.Menu: return "<path d=\"M4 7h16M4 12h16M4 17h16\"/>";
            case Icon.CollapseAll: return "<path d=\"M8 12H2.5M5 9l-3 3 3 3M16 12h5.5M19 9l3 3-3 3\"/><path d=\"M10.5 6.5h3v11h-3z\"/>";
            // Uses the same centre bar as CollapseAll, but its arrowheads point inward toward the
            // bar, where CollapseAll's point outward.
            case Icon.RestoreAll: return "<path d=\"M2.5 12H8M5.5 9l3 3-3 3M21.5 12H16M18.5 9l-3 3 3 3\"/><path d=\"M10.5 6.5h3v11h-3z\"/>";
            case Icon.Overview: return "<circle cx=\"12\" cy=\"12\" r=\"2.6\"/><ellipse cx=\"12\" cy=\"12\" rx=\"9.5\" ry=\"4.6\" transform=\"rotate(-18 12 12)\"/>";
            case Icon.Frame: return $"<path d=\"M4 9V4h5M20 9V4h-5M4 15v5h5M20 15v5h-5\"/><circle cx=\"12\" cy=\"12\" r=\"2\" {Dot}/>";
            case Icon.TopDown: return $"<path d=\"M12 3.5v6M9.5 6l2.5-2.5L14.5 6\"/><ellipse cx=\"12\" cy=\"16\" rx=\"8.5\" ry=\"3.8\"/><path d=\"M8 16v-3M16 16v-4.5\"/><circle cx=\"8\" cy=\"12.6\" r=\"0.9\" {Dot}/><circle cx=\"16\" cy=\"11\" r=\"0.9\" {Dot}/>";
            case Icon.Plus: return "<path d=\"M12 5v14M5 12h14\"/>";
            // This is Plus's horizontal stroke on its own.
            case Icon.Minus: return "<path d=\"M5 12h14\"/>";

            // panel and notification badges
            case Icon.Attention: return $"<path d=\"M12 3.5L2.5 20h19z\"/><path d=\"M12 10v4.5\"/><circle cx=\"12\" cy=\"17.4\" r=\"1.1\" {Dot}/>";
            case Icon.List: return $"<path d=\"M9 6.5h11M9 12h11M9 17.5h11\"/><circle cx=\"4.5\" cy=\"6.5\" r=\"1.3\" {Dot}/><circle cx=\"4.5\" cy=\"12\" r=\"1.3\" {Dot}/><circle cx=\"4.5\" cy=\"17.5\" r=\"1.3\" {Dot}/>";
            case Icon.Bell: return "<path d=\"M6 16.5V11a6 6 0 0 1 12 0v5.5l1.5 2h-15z\"/><path d=\"M10 21a2.2 2.2 0 0 0 4 0\"/>";
            case Icon.Keyboard: return "<path d=\"M3.5 6.5h17v11h-17z\"/><path d=\"M7 10h.5M11 10h.5M15 10h.5M18.5 10h-.5M7.5 14h9\"/>";
            // a ringed planet
            case Icon.Planet: return "<circle cx=\"12\" cy=\"12\" r=\"5.5\"/><path d=\"M16.6 7.4c3.2-1.6 5.3-1.6 5.6-.6.6 1.9-4.2 5.8-10.6 8.6S1.9 19.2 1.4 17.3c-.3-1 1.3-2.5 4.1-4\"/>";
            case Icon.Star: return "<circle cx=\"12\" cy=\"12\" r=\"4\"/><path d=\"M12 2.5v2.5M12 19v2.5M2.5 12H5M19 12h2.5M5.3 5.3l1.8 1.8M16.9 16.9l1.8 1.8M5.3 18.7l1.8-1.8M16.9 7.1l1.8-1.8\"/>";
            case Icon.Settings: return "<path d=\"M10.3 5.2l.4-2.7h2.6l.4 2.7 1.9.8 2.2-1.6 1.8 1.8L18 8.4l.8 1.9 2.7.4v2.6l-2.7.4-.8 1.9 1.6 2.2-1.8 1.8-2.2-1.6-1.9.8-.4 2.7h-2.6l-.4-2.7-1.9-.8-2.2 1.6-1.8-1.8L6 15.6l-.8-1.9-2.7-.4v-2.6l2.7-.4.8-1.9-1.6-2.2 1.8-1.8L8.4 6z\"/><circle cx=\"12\" cy=\"12\" r=\"3\"/>";
            case Icon.Unavailable: return "<path d=\"M4 8.5V4h4.5M15.5 4H20v4.5M20 15.5V20h-4.5M8.5 20H4v-4.5\"/><path d=\"M9 12h6\"/>";

            // dock and float operations
            case Icon.Dock: return "<path d=\"M3.5 4.5h17v15h-17z\"/><path d=\"M14.5 4.5v15\"/>";
            case Icon.Float: return "<path d=\"M3.5 4.5h17v15h-17z\"/><path d=\"M11 11h7v5.5h-7z\"/>";
            case Icon.Minimize: return "<path d=\"M6 17.5h12\"/>";
            // Two parallel diagonal strokes sit in the bottom-right corner, the shorter one nearer
            // the corner.
            case Icon.Grip: return "<path d=\"M20 11l-9 9M20 16l-4 4\"/>";
            case Icon.Undo: return "<path d=\"M9 14.5L4 9.5l5-5\"/><path d=\"M4 9.5h10.5a5 5 0 0 1 0 10H12\"/>";
            case Icon.Eye: return "<path d=\"M2.5 12S6 5.5 12 5.5 21.5 12 21.5 12 18 18.5 12 18.5 2.5 12 2.5 12z\"/><circle cx=\"12\" cy=\"12\" r=\"2.8\"/>";
            case Icon.Layout: return "<path d=\"M3.5 4.5h17v15h-17zM14.5 4.5v15M3.5 10h11\"/>";
            case Icon.Power: return "<path d=\"M12 3v8\"/><path d=\"M6.4 6.4a8 8 0 1 0 11.2 0\"/>";
            case Icon.History: return "<path d=\"M3.5 4v5h5\"/><path d=\"M4.3 13.5A8 8 0 1 0 6.6 6.4L3.5 9\"/><path d=\"M12 8v4.5l3 2\"/>";
            case Icon.Galaxy: return "<path d=\"M12.6 12a1.6 1.6 0 1 1-1.6-1.6c2.8 0 4.6 2 4.6 4.4a5 5 0 0 1-5 5c-4.4 0-7.4-3.4-7.4-7.6A8.4 8.4 0 0 1 11.6 3.8c5.2 0 8.9 3.8 8.9 8.6\"/>";

            // panel content
            case Icon.Check: return "<path d=\"M5 12.5l4.5 4.5L19 7.5\"/>";
            case Icon.Search: return "<circle cx=\"10.5\" cy=\"10.5\" r=\"6.5\"/><path d=\"M15.5 15.5L21 21\"/>";
            case Icon.Info: return $"<circle cx=\"12\" cy=\"12\" r=\"9\"/><path d=\"M12 11v6\"/><circle cx=\"12\" cy=\"7.6\" r=\"1.1\" {Dot}/>";
            case Icon.Success: return "<circle cx=\"12\" cy=\"12\" r=\"9\"/><path d=\"M8 12.3l2.8 2.8L16.2 9.6\"/>";
            case Icon.Error: return "<circle cx=\"12\" cy=\"12\" r=\"9\"/><path d=\"M9 9l6 6M15 9l-6 6\"/>";
            // Repeats Eye's markup exactly and adds one diagonal slash across it.
            case Icon.EyeOff: return "<path d=\"M2.5 12S6 5.5 12 5.5 21.5 12 21.5 12 18 18.5 12 18.5 2.5 12 2.5 12z\"/><circle cx=\"12\" cy=\"12\" r=\"2.8\"/><path d=\"M4 20L20 4\"/>";
            case Icon.CapsLock: return $"<path d=\"M12 4l-7.5 8H9v5h6v-5h4.5z\"/><path d=\"M9 20.5h6\"/>";
            case Icon.External: return "<path d=\"M14 4h6v6M20 4l-9 9\"/><path d=\"M18 14v5.5H4.5V6H10\"/>";
            case Icon.Signal: return "<path d=\"M4.5 20v-4M9.5 20v-8M14.5 20v-12M19.5 20V4\"/>";
            // Keeps Signal's two short bars and replaces the two tall ones with a cross.
            case Icon.SignalOff: return "<path d=\"M4.5 20v-4M9.5 20v-8\"/><path d=\"M14 9.5l6 6M20 9.5l-6 6\"/>";
            // a speech bubble
            case Icon.Feedback: return "<path d=\"M4 5.5h16v10.5h-9l-4.5 4v-4H4z\"/><path d=\"M8 9.5h8M8 12.5h5\"/>";
            // screenshot, crop and cover
            case Icon.Camera: return "<path d=\"M3.5 8h4l1.8-2.5h5.4L16.5 8h4v11h-17z\"/><circle cx=\"12\" cy=\"13.2\" r=\"3.4\"/>";
            case Icon.Crop: return "<path d=\"M6.5 2.5v15h15\"/><path d=\"M2.5 6.5h15v15\"/>";
            // The inner rectangle carries its own fill and stroke attributes, the same override
            // that Dot supplies elsewhere.
            case Icon.Cover: return "<path d=\"M3.5 4.5h17v15h-17z\"/><path d=\"M7 9h10v6H7z\" fill=\"white\" stroke=\"none\"/>";

            case Icon.Trash: return "<path d=\"M4.5 6.5h15M9.5 6.5V4h5v2.5\"/><path d=\"M6.5 6.5l1 13.5h9l1-13.5\"/><path d=\"M10.2 10v6.5M13.8 10v6.5\"/>";
            case Icon.Image: return $"<path d=\"M3.5 4.5h17v15h-17z\"/><path d=\"M3.5 16l5-5 4 4 2.5-2.5 5.5 5.5\"/><circle cx=\"15.5\" cy=\"9\" r=\"1.6\" {Dot}/>";
            case Icon.Send: return "<path d=\"M21 3L10.5 13.5\"/><path d=\"M21 3l-6.5 18-4-7.5-7.5-4z\"/>";
            case Icon.Copy: return "<path d=\"M8.5 8.5h11v11h-11z\"/><path d=\"M15.5 8.5V4.5h-11v11h4\"/>";
            case Icon.Code: return "<path d=\"M8.5 6.5L3 12l5.5 5.5M15.5 6.5L21 12l-5.5 5.5\"/>";
            case Icon.Inbox: return "<path d=\"M3.5 13.5l2.5-8.5h12l2.5 8.5V19.5h-17z\"/><path d=\"M3.5 13.5h5l1.2 2.5h4.6l1.2-2.5h5\"/>";
            case Icon.Clock: return "<circle cx=\"12\" cy=\"12\" r=\"9\"/><path d=\"M12 7v5.5l3.5 2\"/>";
            // A single filled dot with no stroked outline.
            case Icon.Unsent: return $"<circle cx=\"12\" cy=\"12\" r=\"4\" {Dot}/>";
            // Any Icon value without a case here throws. Get and Svg both pass through this
            // switch, so an unmapped glyph cannot be drawn at all.
            default: throw new ArgumentOutOfRangeException(nameof(icon), icon, null);
        }
    }
}

// Marks are the small glyphs a selector draws for its own state — the check square, the options circle, a toggle track and
// a slider grabber. Each is built with the palette's colours and an opacity, and cached per mark and state.
public static class Marks
{
    /// <summary>
    /// These pixel sizes match the viewBox extents used by Square and Track, so one unit draws as
    /// one pixel.
    /// </summary>
    public const int Box = 16;
    public const int SwitchWidth = 32;
    public const int SwitchHeight = 18;

    /// <summary>
    /// The colour is part of the key because error marks bake in the caller's negative colour. Two
    /// different error colours therefore produce two separate textures.
    /// </summary>
    private static readonly Dictionary<(Mark, MarkState, Color), DpiTexture> Cache = new();

    public static Texture2D Get(Mark mark, MarkState state, Color negative = default)
    {
        // In every state but Error, negative is replaced by default in the key. Calls that differ
        // only in a colour the markup never uses then share one texture.
        var key = (mark, state, state == MarkState.Error ? negative : default);
        if (!Cache.TryGetValue(key, out var texture))
        {
            // No scale is passed, so the mark rasterises at the width and height written into its
            // svg element.
            texture = DpiTexture.CreateFromString(Svg(mark, state, negative));
            Cache[key] = texture;
        }

        return texture;
    }

    // The markup on its own, for a widget that paints its own image.
    public static string Svg(Mark mark, MarkState state, Color negative = default)
    {
        // The outline is muted at half opacity when disabled, drawn in the caller's negative
        // colour on error, and fully muted otherwise.
        var disabled = state == MarkState.Disabled;
        var stroke = state switch
        {
            MarkState.Disabled => Paint(GamePalette.TextMuted, 0.5f),
            MarkState.Error => Paint(negative, 1f),
            _ => Paint(GamePalette.TextMuted, 1f),
        };

        // Only hover brightens the outline, to full text colour. Every other state keeps the
        // stroke chosen above.
        var frame = state == MarkState.Hover ? Paint(GamePalette.Text, 1f) : stroke;
        var ground = Paint(GamePalette.SurfaceOverStage, 1f);
        var accent = disabled ? Paint(GamePalette.TextMuted, 0.5f) : Paint(GamePalette.Accent, 1f);
        // When disabled, the glyph takes the ground colour, so a check mark shows as a cut-out in
        // the muted fill instead of in the accent's contrast colour.
        var glyph = disabled ? Paint(GamePalette.SurfaceOverStage, 1f) : Paint(GamePalette.OnAccent, 1f);

        switch (mark)
        {
            case Mark.CheckboxOff:
                // The error state doubles the outline to two units so that a red frame reads at 16
                // pixels.
                return Square($"<path d=\"M2.5 2.5h11v11h-11z\" fill=\"{ground.Hex}\" stroke=\"{frame.Hex}\" stroke-opacity=\"{frame.Opacity}\" stroke-width=\"{(state == MarkState.Error ? 2 : 1)}\"/>");

            case Mark.CheckboxOn:
                return Square($"<path d=\"M2 2h12v12H2z\" fill=\"{accent.Hex}\" fill-opacity=\"{accent.Opacity}\"/>" +
                    $"<path d=\"M4.5 8.2l2.4 2.4 4.6-4.9\" fill=\"none\" stroke=\"{glyph.Hex}\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"/>");

            case Mark.RadioOff:
                return Square($"<circle cx=\"8\" cy=\"8\" r=\"5.5\" fill=\"{ground.Hex}\" stroke=\"{frame.Hex}\" stroke-opacity=\"{frame.Opacity}\" stroke-width=\"{(state == MarkState.Error ? 2 : 1)}\"/>");

            case Mark.RadioOn:
                // a ring with its dot, rather than a filled disc
                return Square($"<circle cx=\"8\" cy=\"8\" r=\"5.5\" fill=\"{ground.Hex}\" stroke=\"{accent.Hex}\" stroke-opacity=\"{accent.Opacity}\" stroke-width=\"2\"/>" +
                    $"<circle cx=\"8\" cy=\"8\" r=\"2.6\" fill=\"{accent.Hex}\" fill-opacity=\"{accent.Opacity}\"/>");

            case Mark.SwitchOff:
                // The track is inset by one unit so its 1.5 stroke stays on the canvas, and rx 8
                // is half its height, which gives round ends. The knob sits at the left (cx 9) and
                // takes the frame colour.
                return Track($"<rect x=\"1\" y=\"1\" width=\"30\" height=\"16\" rx=\"8\" fill=\"{ground.Hex}\" stroke=\"{frame.Hex}\" stroke-opacity=\"{frame.Opacity}\" stroke-width=\"1.5\"/>" +
                    $"<circle cx=\"9\" cy=\"9\" r=\"5\" fill=\"{frame.Hex}\" fill-opacity=\"{frame.Opacity}\"/>");

            case Mark.SwitchOn:
                // The on track is accent-filled with no outline, and its knob moves to the right
                // end (cx 23) in the glyph colour.
                return Track($"<rect x=\"1\" y=\"1\" width=\"30\" height=\"16\" rx=\"8\" fill=\"{accent.Hex}\" fill-opacity=\"{accent.Opacity}\"/>" +
                    $"<circle cx=\"23\" cy=\"9\" r=\"5\" fill=\"{glyph.Hex}\"/>");

            case Mark.Grabber:
                // The hover state grows the radius from 5.5 to 6.5. The fill is computed inline
                // because none of the shared paints use the plain text colour.
                return Square($"<circle cx=\"8\" cy=\"8\" r=\"{(state == MarkState.Hover ? "6.5" : "5.5")}\" fill=\"{Paint(disabled ? GamePalette.TextMuted : GamePalette.Text, 1f).Hex}\" stroke=\"{accent.Hex}\" stroke-opacity=\"{accent.Opacity}\" stroke-width=\"2\"/>");

            default:
                throw new ArgumentOutOfRangeException(nameof(mark), mark, null);
        }
    }

    /// <summary>
    /// Wraps a body in the 16-by-16 canvas used by checkboxes, radios and the grabber.
    /// </summary>
    private static string Square(string body) =>
        $"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{Box}\" height=\"{Box}\" viewBox=\"0 0 16 16\">{body}</svg>";

    /// <summary>
    /// Wraps a body in the 32-by-18 canvas used by both switch states.
    /// </summary>
    private static string Track(string body) =>
        $"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{SwitchWidth}\" height=\"{SwitchHeight}\" viewBox=\"0 0 32 18\">{body}</svg>";

    // The hex colour carries no alpha; the colour's alpha, scaled by the given opacity, is returned as the opacity instead.
    private static (string Hex, string Opacity) Paint(Color colour, float opacity)
    {
        // Example: an alpha of 1 with opacity 0.5 gives "0.5", and an alpha of 0.8 with opacity
        // 0.5 gives "0.4". The invariant culture keeps the decimal point that SVG attributes
        // require, whatever the user's locale, and the format trims the value to at most three
        // decimals.
        var value = colour.A * opacity;
        return ("#" + colour.ToHtml(false), value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
    }
}
