using AlteTor.Api.Admin;
using System.Globalization;

namespace AlteTor.App.Admin;

// The filter form's boxes read into the server's filter, or name the box that is malformed
// (specs/11-admin.md §3.3). Dates are whole days at the given offset; the end day is included
// by stopping at the start of the next one.
public static class AuditFilterInput
{
    public static (AuditFilter? Filter, AuditFilterField? Invalid) Read(string? actor, string? action, string? target, string? from, string? to, string? words, TimeSpan offset)
    {
        (bool Valid, DateTimeOffset Day)? since = Day(from, offset);
        // From is checked first, so when both dates are malformed only From is named.
        if (since is {Valid: false}) return (null, AuditFilterField.From);
        (bool Valid, DateTimeOffset Day)? until = Day(to, offset);
        if (until is {Valid: false}) return (null, AuditFilterField.To);
        (string? Category, string? Type) = Target(target);
        // Blank boxes become null; others are trimmed.
        return (new AuditFilter(Blank(actor), Blank(action), Category, Type,
            since is {Valid: true} s ? s.Day : null,
            until is {Valid: true} u ? u.Day.AddDays(1) : null,
            Blank(words)), null);
    }

    private static string? Blank(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    // The target box reads "category:type", or a bare category.
    private static (string? Category, string? Type) Target(string? text)
    {
        string? token = Blank(text);
        if (token is null) return (null, null);
        int colon = token.IndexOf(':', StringComparison.Ordinal);
        // Splits on the first colon only: "a:b:c" gives category "a" and type "b:c"; ":x" gives no
        // category.
        return colon < 0 ? (token, null) : (Blank(token[..colon]), Blank(token[(colon + 1)..]));
    }

    private static (bool Valid, DateTimeOffset Day)? Day(string? text, TimeSpan offset)
    {
        string? blank = Blank(text);
        if (blank is null) return null;
        // Only this exact form parses; a time, slashes or a different order marks the box invalid.
        return DateOnly.TryParseExact(blank, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly day)
            ? (true, new DateTimeOffset(day.ToDateTime(default), offset))
            : (false, default);
    }
}
