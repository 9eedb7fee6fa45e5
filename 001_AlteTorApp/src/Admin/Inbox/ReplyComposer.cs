using AlteTor.Api.Admin;

namespace AlteTor.App.Admin.Inbox;

/// <summary>A reply's wording — the placeholder and the completeness rule (§9.6).</summary>
public static class ReplyComposer
{
    /// <summary>The longest a reply may run.</summary>
    public const int MaxLength = 5000;

    /// <summary>What a saved version is substituted for.</summary>
    public const string VersionPlaceholder = "{version}";

    /// <summary>The longest a template's title may run; it only names the row in the admin's list.</summary>
    public const int TitleMaxLength = 80;

    /// <summary>The reply to send: the chosen locale's text (falling to English), versions substituted (§9.6).</summary>
    public static string Fill(ReplyTemplate template, string locale, string? version)
    {
        ArgumentNullException.ThrowIfNull(template);
        var text = In(template.Text, locale);
        // A null or empty version leaves the placeholder in place, so HasPlaceholder still reports
        // it.
        return version is { Length: > 0 }
            ? text.Replace(VersionPlaceholder, version, StringComparison.Ordinal)
            : text;
    }

    /// <summary>The title shown for a template — the admin's own naming (§9.6).</summary>
    public static string TitleOf(ReplyTemplate template, string locale)
    {
        ArgumentNullException.ThrowIfNull(template);
        return In(template.Title, locale);
    }

    /// <summary>Whether a reply may be saved — non-blank and within <see cref="MaxLength"/> (§9.6).</summary>
    public static bool CanSend(string text)
    {
        // Length is measured after trimming, so surrounding whitespace never counts against
        // MaxLength.
        var trimmed = text.Trim();
        return trimmed is { Length: > 0 and <= MaxLength };
    }

    /// <summary>Whether a reply still needs a version filled in (§9.6).</summary>
    public static bool HasPlaceholder(string text) => text.Contains(VersionPlaceholder, StringComparison.Ordinal);

    /// <summary>
    /// Whether a reply is complete enough to save (§9.6): a title and non-blank text in <i>both</i> locales.
    /// </summary>
    public static bool Complete(string titleEn, string titlePt, string textEn, string textPt)
    {
        // Both titles are trimmed before their length check; an empty English title fails without
        // looking at the rest.
        var title = titleEn.Trim();
        if (title is not { Length: > 0 and <= TitleMaxLength }) return false;

        title = titlePt.Trim();
        return title is { Length: > 0 and <= TitleMaxLength } && CanSend(textEn) && CanSend(textPt);
    }

    /// <summary>
    /// The requested locale is tried first, then English, then an empty string when neither exists.
    /// </summary>
    private static string In(IReadOnlyDictionary<string, string> text, string locale)
        => text.TryGetValue(locale, out var value) ? value : text.TryGetValue("en", out var english) ? english : "";
}
