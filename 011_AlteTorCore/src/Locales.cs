using System.Linq;

namespace AlteTor.Core;

/// <summary>
/// The two translations that ship, English and Brazilian Portuguese, by their BCP 47 tags.
/// </summary>
public static class Locales
{
    /// <summary>English, the fallback.</summary>
    public const string English = "en";

    /// <summary>Brazilian Portuguese.</summary>
    public const string BrazilianPortuguese = "pt-BR";

    /// <summary>The language used when nothing else matches.</summary>
    public const string Default = English;

    /// <summary>Every language a language file or translation may use.</summary>
    public static IReadOnlyList<string> Supported { get; } = [English, BrazilianPortuguese];

    /// <summary>Whether a tag names a language this package ships, matched exactly, case included.</summary>
    public static bool IsSupported(string? value) =>
        value is not null && Supported.Contains(value, StringComparer.Ordinal);

    /// <summary>The shipped language a player who prefers the given languages will read.</summary>
    public static string Match(IEnumerable<string> preferred) => Match(preferred, Supported);

    /// <summary>
    /// The given languages matched against the set that exist, the exact tag first, then the
    /// language on its own, then the next preference in order. A player who prefers Brazilian
    /// Portuguese reads "pt-BR" here; a player who prefers "pt" reads it too; and when nothing
    /// matches, English.
    /// </summary>
    public static string Match(IEnumerable<string> preferred, IReadOnlyList<string> available)
    {
        ArgumentNullException.ThrowIfNull(preferred);
        ArgumentNullException.ThrowIfNull(available);
        foreach (var preference in preferred)
        {
            // The preference and every tag below go through the same JsText.ToLower, so each
            // comparison is between two strings in one form.
            var wanted = JsText.ToLower(JsText.Trim(preference));
            // An empty entry, such as one left between two commas, is skipped rather than matched.
            if (wanted.Length == 0)
            {
                continue;
            }

            foreach (var tag in available)
            {
                if (string.Equals(JsText.ToLower(tag), wanted, StringComparison.Ordinal))
                {
                    return tag;
                }
            }

            // The language part only, after no exact tag matched: "pt-br" gives "pt", and so does
            // "pt_br". This pass runs per preference, so ["pt", "en"] returns "pt-BR" before "en"
            // is ever tried.
            var language = Language(wanted);
            foreach (var tag in available)
            {
                if (string.Equals(Language(JsText.ToLower(tag)), language, StringComparison.Ordinal))
                {
                    return tag;
                }
            }
        }

        // Reached when the list is empty or nothing in it matches; this is returned even when
        // available does not contain it.
        return Default;
    }

    // The language, without the region.
    private static string Language(string tag) => tag.Split('-', '_')[0];

    /// <summary>
    /// An HTTP <c>Accept-Language</c> header read as an ordered preference list: the ranges with
    /// a quality above zero, highest preference first, in the order the header gave them among
    /// equals. This is the order <see cref="Match"/> reads a preference in, so the two together
    /// pass the browser's own list straight through.
    /// </summary>
    public static IReadOnlyList<string> ParseAcceptLanguage(string? header)
    {
        if (string.IsNullOrEmpty(header))
        {
            return [];
        }

        // Order is the range's position in the header, the tie-break among equal qualities.
        var ranges = new List<(string Tag, double Quality, int Order)>();
        var parts = header.Split(',');
        for (var index = 0; index < parts.Length; index++)
        {
            var pieces = JsText.Trim(parts[index]).Split(';');
            var tag = JsText.Trim(pieces[0]);

            string? parameter = null;
            for (var piece = 1; piece < pieces.Length; piece++)
            {
                var text = JsText.Trim(pieces[piece]);
                // Only the first "q=" parameter counts; any other parameter is ignored.
                if (text.StartsWith("q=", StringComparison.Ordinal))
                {
                    parameter = text;
                    break;
                }
            }
            // A range with no quality counts as 1.0. "pt-BR,pt;q=0.9,en;q=0.8,*;q=0.5" gives
            // ["pt-BR", "pt", "en"].
            var quality = parameter is null ? 1.0 : JsText.ToNumber(JsText.Trim(parameter)[2..]);
            // The wildcard, a quality of zero or below, and a quality that does not read as a
            // finite number all drop the range.
            if (tag.Length > 0 && !string.Equals(tag, "*", StringComparison.Ordinal) && double.IsFinite(quality) && quality > 0)
            {
                ranges.Add((tag, quality, index));
            }
        }

        return ranges
            .OrderByDescending(range => range.Quality)
            .ThenBy(range => range.Order)
            .Select(range => range.Tag)
            .ToList();
    }
}
