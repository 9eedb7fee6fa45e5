using System.Globalization;
using System.Text;

namespace AlteTor.Localization;

/// <summary>
/// Text folded for searching: lower case and without accents, so "Órbita" is found by typing
/// "orbita" in either language.
/// </summary>
public static class TextFolding
{
    /// <summary>The folded text.</summary>
    public static string Fold(string text) => Fold(text, out _);

    /// <summary>
    /// The folded text, with the index in <paramref name="text"/> each folded character came from.
    /// A combining mark folds to nothing, so the folded text may be shorter; a character whose
    /// decomposition keeps two letters gives both the same origin.
    /// </summary>
    public static string Fold(string text, out int[] origins)
    {
        ArgumentNullException.ThrowIfNull(text);
        var folded = new StringBuilder(text.Length);
        var from = new List<int>(text.Length);
        for (var at = 0; at < text.Length; at++)
        {
            // A surrogate alone cannot be normalized, so a character outside the BMP stays as it is.
            var parts = char.IsSurrogate(text[at]) ? text[at].ToString() : text[at].ToString().Normalize(NormalizationForm.FormD);
            foreach (var part in parts)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(part) == UnicodeCategory.NonSpacingMark) continue;
                folded.Append(char.ToLowerInvariant(part));
                from.Add(at);
            }
        }

        origins = [.. from];
        return folded.ToString();
    }

    /// <summary>Whether <paramref name="text"/> holds <paramref name="query"/>, both folded.</summary>
    public static bool Contains(string text, string query) =>
        Fold(text).Contains(Fold(query), StringComparison.Ordinal);
}
