using System.Text;

namespace AlteTor.Localization;

/// <summary>
/// Pseudo-localisation. The most reliable way to find a hard-coded string is
/// to look at an English UI through a language nobody ships: this gives
/// everyone that language without anyone translating anything.
///
/// It is <b>deterministic</b>, keeps the placeholders of a format string
/// exactly as they are, accents every letter of the literal text, makes the
/// text longer the way real translations do and brackets the whole string,
/// so a too-short container — and with it a hard-coded neighbour — stands out
/// in one screenshot.
/// </summary>
internal static class PseudoText
{
    /// <summary>
    /// The plain letters; each maps to the character at the same index of its
    /// accented set.
    /// </summary>
    private const string Lower = "abcdefghijklmnopqrstuvwxyz";

    // The accented set is spelled out and stays parallel to Lower/Upper, so a
    // letter without a mark is visible as a letter left unchanged.
    private const string LowerAccented = "åbçďéfĝĥîĵķļmñöpqŕšţûvŵxýž";

    /// <summary>The accented counterpart of <see cref="Upper"/>.</summary>
    private const string UpperAccented = "ÅBÇĎÉFĜĤÎĴĶĻMÑÖPQŔŠŢÛVŴXÝŽ";

    /// <summary>
    /// Must stay 26 letters in the same order as UpperAccented, because Accent indexes one by the
    /// position found in the other.
    /// </summary>
    private const string Upper = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";

    /// <summary>Text the eye can both read and skip (words of the lorem class).</summary>
    private static readonly string Filler = Accent(" lorem ipsum dolor sit amet consectetur adipiscing elit sed do eiusmod tempor");

    /// <summary>Growth of the pseudo text over the source (40%).</summary>
    private const double Growth = 0.4;

    /// <summary>
    /// The brackets mark both ends of the string. When a container cuts the text, the missing close
    /// bracket shows it.
    /// </summary>
    public const string Open = "⟦";

    public const string Close = "⟧";

    /// <summary>
    /// The pseudo of a catalog <b>message</b>. Accenting is applied to literal
    /// text only — a placeholder name under an <c>é</c> is no longer the same
    /// placeholder. The placeholders are copied as they are; everything else
    /// is made longer and bracketed.
    /// </summary>
    public static string Message(string source)
    {
        MessagePattern pattern = MessagePattern.Parse(source);
        string accented = pattern.MapText(Accent);
        // The growth comes from LongestTextLength and is rounded up. A length of 12 gives
        // ceil(4.8) = 5 filler characters.
        int growAt = (int)Math.Ceiling(pattern.LongestTextLength() * Growth);

        var filler = new StringBuilder();
        // Filler is repeated when growAt exceeds its length, and the last copy is cut so the
        // filler is exactly growAt characters long. With growAt 0 only the brackets are added.
        while (filler.Length < growAt)
        {
            filler.Append(Filler, 0, Math.Min(Filler.Length, growAt - filler.Length));
        }

        return $"{Open}{accented}{filler}{Close}";
    }

    /// <summary>The accenting on its own — also handy for eyeballing a line.</summary>
    public static string Accent(string text)
    {
        // Each character maps to exactly one character, so the result keeps the source's length.
        var builder = new StringBuilder(text.Length);
        foreach (char character in text)
        {
            // Only ASCII letters are mapped. Digits, punctuation and all other letters pass
            // through unchanged.
            int lower = Lower.IndexOf(character, StringComparison.Ordinal);
            int upper = Upper.IndexOf(character, StringComparison.Ordinal);
            builder.Append(
                lower >= 0
                    ? LowerAccented[lower]
                    : upper >= 0
                        ? UpperAccented[upper]
                        : character);
        }

        return builder.ToString();
    }
}
