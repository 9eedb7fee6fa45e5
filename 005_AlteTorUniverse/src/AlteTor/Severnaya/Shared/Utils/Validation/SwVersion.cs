/*
 * Provides two source-generated regexes that check version strings shaped as three characters, a
 * hyphen and three characters.
 */
using System.Text.RegularExpressions;

namespace AlteTor.Severnaya.Shared.Utils.Validation;

public static partial class SwVersion
{
    /// <summary>
    /// Both groups use digits and uppercase letters other than I, L, O and U.
    /// </summary>
    [GeneratedRegex("^([0-9A-HJKMNP-TV-Z]{3})-([0-9A-HJKMNP-TV-Z]{3})\\z", RegexOptions.CultureInvariant)]
    public static partial Regex SrcPattern();
    /// <summary>
    /// The suffix must be at least 1 and at least three digits long. "ABC-DEF-007" matches, while
    /// "ABC-DEF-7" and "ABC-DEF-000" do not.
    /// </summary>
    [GeneratedRegex("^([^-]{3}-[^-]{3})-([1-9][0-9]{2,}|0[1-9][0-9]|00[1-9])\\z", RegexOptions.CultureInvariant)]
    public static partial Regex FrcPattern();
}
