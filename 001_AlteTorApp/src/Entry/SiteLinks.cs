using AlteTor.Core;

namespace AlteTor.App.Entry;

/// <summary>
/// Where a game button points, and the small site pages a visitor reads without
/// leaving the game. The site owns the copy, so its URLs and the client's
/// registration only meet at this one table: renaming a page changes one line
/// here rather than every caller, and the game never opens a site address that
/// does not exist.
///
/// Every address carries the chosen language as <c>lang</c>, so the site opens in
/// the language the visitor is using.
/// </summary>
public static class SiteLinks
{
    /// <summary>
    /// The game's own page on the official site.
    /// </summary>
    /// <param name="origin">Where the site is hosted, exactly as configured.</param>
    /// <param name="locale">The language to open it in.</param>
    /// <returns>The absolute address.</returns>
    public static Uri Home(Uri origin, string locale) => Page(origin, "", locale);

    /// <summary>
    /// The page of terms, which registration is agreed to by.
    /// </summary>
    /// <param name="origin">Where the site is hosted, exactly as configured.</param>
    /// <param name="locale">The language to open it in.</param>
    /// <returns>The absolute address.</returns>
    public static Uri Terms(Uri origin, string locale) => Page(origin, "terms", locale);

    /// <summary>
    /// The page that says what happens to the data the account holds.
    /// </summary>
    /// <param name="origin">Where the site is hosted, exactly as configured.</param>
    /// <param name="locale">The language to open it in.</param>
    /// <returns>The absolute address.</returns>
    public static Uri Privacy(Uri origin, string locale) => Page(origin, "privacy", locale);

    /// <summary>
    /// The development log.
    /// </summary>
    /// <param name="origin">Where the site is hosted, exactly as configured.</param>
    /// <param name="locale">The language to open it in.</param>
    /// <returns>The absolute address.</returns>
    public static Uri Devlog(Uri origin, string locale) => Page(origin, "devlog", locale);

    /// <summary>
    /// The public roadmap.
    /// </summary>
    /// <param name="origin">Where the site is hosted, exactly as configured.</param>
    /// <param name="locale">The language to open it in.</param>
    /// <returns>The absolute address.</returns>
    public static Uri Roadmap(Uri origin, string locale) => Page(origin, "roadmap", locale);

    /// <summary>
    /// The absolute address of one of the site's pages, in the chosen language.
    /// </summary>
    /// <param name="page">Which page.</param>
    /// <param name="origin">Where the site is hosted, exactly as configured.</param>
    /// <param name="locale">The language to open it in.</param>
    /// <returns>The absolute address.</returns>
    public static Uri Of(SitePage page, Uri origin, string locale) => page switch
    {
        SitePage.News => Devlog(origin, locale),
        SitePage.Roadmap => Roadmap(origin, locale),
        SitePage.Terms => Terms(origin, locale),
        SitePage.Privacy => Privacy(origin, locale),
        _ => throw new ArgumentOutOfRangeException(nameof(page), page, null)
    };

    // Relative to the origin's folder rather than its root. A configured origin
    // without the trailing slash would otherwise lose its last folder, because a
    // URI without one names its last segment as a file to replace.
    private static Uri Page(Uri origin, string page, string locale)
    {
        // A null origin throws before any of the string work below.
        ArgumentNullException.ThrowIfNull(origin);

        // An origin with the path "/game" becomes "/game/", so "terms" resolves to "/game/terms"
        // instead of replacing "game" and giving "/terms". An origin that already ends in a slash
        // is used as it is.
        var folder = origin.AbsoluteUri.EndsWith('/') ? origin : new Uri(origin.AbsoluteUri + "/");

        // The normalised one rather than the raw value, so the address is never
        // built from something the validator would not accept.
        string code = Locales.Match([locale], Locales.Supported);
        // Home passes an empty page, which gives the folder itself with only the query. The code
        // is escaped, so the query holds exactly one lang value.
        return new Uri(folder, page + "?lang=" + Uri.EscapeDataString(code));
    }
}
