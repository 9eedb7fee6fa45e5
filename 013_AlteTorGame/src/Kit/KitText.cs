using System;
using AlteTor.App.Theming;
using AlteTor.Game.Theme;
using Godot;

namespace AlteTor.Game.Kit;

/// <summary>How event Kit text reads — the <see cref="TextStyle"/> → theme variation mapping.</summary>
/// <remarks>
/// Every event screen used to carry its own copy of this: the variation first in the scene file,
/// overwritten a frame later by this method. One copy removed is also one mapping a new screen
/// cannot drift.
/// </remarks>
public static class KitText
{
    /// <summary>The theme variation <paramref name="style"/> reads as.</summary>
    public static StringName Variation(TextStyle style)
    {
        // An enum value outside the listed styles, such as a cast integer, throws instead of
        // falling back to a default look.
        return style switch
        {
            TextStyle.Display => Variations.TextDisplay,
            TextStyle.Title => Variations.TextTitle,
            TextStyle.Heading => Variations.TextHeading,
            TextStyle.Body => Variations.TextBody,
            TextStyle.Label => Variations.TextLabel,
            TextStyle.Mono => Variations.TextMono,
            TextStyle.Caption => Variations.TextCaption,
            _ => throw new ArgumentOutOfRangeException(nameof(style), style, null),
        };
    }

    /// <summary>
    /// A <see cref="Label"/> born with <paramref name="style"/>'s variation and <paramref
    /// name="text"/> bound to the active language — the construction the early screens wrote as
    /// set-then-apply, in one expression: variation, text binding, and the width rule below.
    /// </summary>
    /// <remarks>
    /// Cut text is pass-through by default: a tooltip must never catch the pointer and steal it
    /// from the buttons beside (workspace rule 14), and only it understands wrapping (rule 3).
    /// Placed by its parent at a width it cannot negotiate, a one-line label is trimmed with an
    /// ellipsis, and its full text is stated on hover.
    ///
    /// The grammar a wrapping label must follow to keep its height: declare the height it promises
    /// with <see cref="KitHeight.MinimumLines"/> <em>before</em> parenting it (see the trap in
    /// <c>L7.1/SPEC-SCENES.md</c> §1.4) — a label still empty on measurement can only promise its
    /// first line, and binding its text later does not re-measure the pass that truncated it.
    /// </remarks>
    public static Label Make(TextStyle style, Func<UiText> text, bool wrap = false)
    {
        // The argument is checked before a Label node is created, so a null text leaves no node
        // behind.
        if (text is null)
            throw new ArgumentNullException(nameof(text));

        Label label = new()
        {
            ThemeTypeVariation = Variation(style),
            MouseFilter = Control.MouseFilterEnum.Ignore,
            // A cut label with wrap on draws the cut text onto a second line — the excess it was
            // built to hide. Stated before the text binds, so the first assignment is the last word.
            AutowrapMode = wrap ? TextServer.AutowrapMode.WordSmart : TextServer.AutowrapMode.Off,
            TextOverrunBehavior = wrap ? TextServer.OverrunBehavior.NoTrimming : TextServer.OverrunBehavior.TrimEllipsis,
        };
        // Binding runs after wrap and overrun are set in the initializer, so the first resolved
        // text is already measured under the final width rule.
        Bind(label, text);
        if (!wrap)
        {
            // Pass instead of Ignore lets hover reach the label, so its tooltip can show, while
            // input still travels up to the parent.
            label.MouseFilter = Control.MouseFilterEnum.Pass;
            // The tooltip is checked at hover time, so it follows resizes and language changes.
            // Text that is not cut gives default, and no tooltip appears. Verbatim shows the
            // already resolved text as it is.
            KitTooltip.Set(label, () => Cut(label) ? UiText.Verbatim(label.Text) : default);
        }

        return label;
    }

    /// <summary>
    /// Bind <paramref name="label"/> — already carrying its variation — to <paramref name="text"/>,
    /// re-read on a language change: for a label a scene file gave its variation, where <see
    /// cref="Make"/> does creation and binding together.
    /// </summary>
    public static void Bind(Label label, Func<UiText> text)
    {
        if (label is null)
            throw new ArgumentNullException(nameof(label));
        if (text is null)
            throw new ArgumentNullException(nameof(text));

        KitBindings.BindLocale(label, localizer =>
        {
            label.Text = text().Resolve(localizer);
        });
    }

    /// <summary>
    /// Whether <paramref name="label"/>'s text is wider than its box — the one measurement the
    /// tooltip rule above needs. Single-line labels only: autowrap, where used at all, has already
    /// resolved the same condition by growing. The glyphs measured are the shown ones and the
    /// font/size are the theme's, so the comparison answers for the actual line at any language
    /// and type scale.
    /// </summary>
    public static bool Cut(Label label)
    {
        ArgumentNullException.ThrowIfNull(label);
        // Wrapping labels and empty text never count as cut, so they never get the full-text
        // tooltip.
        if (label.AutowrapMode != TextServer.AutowrapMode.Off || label.Text.Length == 0)
            return false;

        Font font = label.GetThemeFont(ThemeItems.Font);
        int size = label.GetThemeFontSize(ThemeItems.FontSize);
        // A width of -1 sets no limit, so this is the full one-line width at the theme's font and
        // size.
        Vector2 span = font.GetStringSize(label.Text, HorizontalAlignment.Left, -1f, size);
        // Half a pixel of slack keeps rounding from counting as a cut. With a 100 px box, text
        // 100.4 px wide is not cut, but 100.6 px is.
        return span.X > label.Size.X + 0.5f;
    }
}
