using System.Globalization;

namespace AlteTor.Localization;

/// <summary>
/// Width-aware truncation: shorten a string until the caller's own measurer
/// says it fits, then make the cut visible.
///
/// The measurer is injected on purpose: this library has no text-shaping
/// dependency, and the UI already measures labels for real.
///
/// Ellipsizing is <b>last resort, not a substitute for fixing the catalog</b>:
/// a cut sentence still says something, it just says it worse. It keeps the
/// UI regular when a language's real string does not fit.
/// </summary>
public static class TextFit
{
    public const string Ellipsis = "…";

    /// <summary>
    /// The string itself when it already fits, otherwise the longest prefix
    /// that does — whitespace-trimmed and ending in <i>…</i> — found by binary
    /// search over composed characters (so a surrogate pair or a base glyph
    /// with its combining mark is never split in half).
    /// <para>
    /// <paramref name="measure"/> must be monotonic in its argument's length,
    /// which every shaping engine is; when even the bare ellipsis does not
    /// fit, the ellipsis is returned anyway — clipping it to nothing would say
    /// nothing at all.
    /// </para>
    /// </summary>
    public static string Ellipsize(string text, double width, Func<string, double> measure)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(measure);

        // An empty or already fitting string comes back unchanged, without an ellipsis.
        if (text.Length == 0 || measure(text) <= width)
        {
            return text;
        }

        // starts[k] is the char index where the k-th text element begins, so a cut at starts[k]
        // never lands inside one.
        int[] starts = StringInfo.ParseCombiningCharacters(text);

        int candidateLow = 0;
        // The whole text is already known not to fit, so at most all but the last element can be
        // kept. This also keeps starts[characters] in bounds. Zero, a bare ellipsis, is the
        // fallback.
        int candidateHigh = starts.Length - 1;
        while (candidateLow < candidateHigh)
        {
            // Rounding the midpoint up guarantees progress. With low = 4 and high = 5 the probe is
            // 5, whereas rounding down would probe 4 forever.
            int fits = (candidateLow + candidateHigh + 1) / 2;
            // Each probe measures the cut text together with its ellipsis, so the ellipsis's own
            // width is counted.
            if (measure(Cut(text, starts, fits)) <= width)
            {
                candidateLow = fits;
            }
            else
            {
                candidateHigh = fits - 1;
            }
        }

        // candidateLow is the largest count whose cut fits, or 0 when none does.
        return Cut(text, starts, candidateLow);
    }

    /// <summary>
    /// The first <paramref name="characters"/> composed characters of
    /// <paramref name="text"/>, whitespace-trimmed, ellipsized. Zero keeps a
    /// bare <i>…</i> rather than an empty string.
    /// </summary>
    private static string Cut(string text, int[] starts, int characters) =>
        characters == 0
            ? Ellipsis
            : text[..starts[characters]].TrimEnd() + Ellipsis;
}
