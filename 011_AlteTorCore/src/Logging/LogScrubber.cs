using System.Text.RegularExpressions;

namespace AlteTor.Core.Logging;

/// <summary>
/// Takes out of a line what must not leave the player's machine in a log: email addresses and
/// access tokens. Runs on the writer thread, never on the caller's.
/// </summary>
public static partial class LogScrubber
{
    private const string Email = "[email]";
    private const string Token = "[token]";
    private const string Path = "[path]";

    /// <summary>A field's value with its text scrubbed; a value that is not text is kept as it is.</summary>
    public static object? Value(LogField field) => field.Value is string text ? Text(text) : field.Value;

    /// <summary>The text with every email address and bearer or JWT-shaped token replaced.</summary>
    public static string Text(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        string scrubbed = Emails().Replace(text, Email);
        scrubbed = Jwts().Replace(scrubbed, Token);
        return Bearers().Replace(scrubbed, "${scheme}" + Token);
    }

    /// <summary>A report's text: <see cref="Text"/>'s rule, and file paths as well. The log on the player's machine
    /// keeps its paths; a crash or feedback report that leaves it does not.</summary>
    public static string Report(string text) => Paths().Replace(Text(text), Path);

    [GeneratedRegex(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}")]
    private static partial Regex Emails();

    /// <summary>Three base64url parts whose header opens a JSON object, as every JWT does.</summary>
    [GeneratedRegex(@"eyJ[A-Za-z0-9_-]*\.[A-Za-z0-9_-]+\.[A-Za-z0-9_-]*")]
    private static partial Regex Jwts();

    [GeneratedRegex(@"(?<scheme>\b[Bb]earer\s+)[A-Za-z0-9._~+/=-]+")]
    private static partial Regex Bearers();

    /// <summary>A drive-rooted Windows path, or an absolute or home-rooted Unix one of two or more parts; never a
    /// URL's or res:// path. A Windows folder's name may hold spaces ("Program Files"), the last part none.</summary>
    [GeneratedRegex(@"\b[A-Za-z]:(?:[\\/]+[^\s""'<>|:*?\\/]+(?: [^\s""'<>|:*?\\/]+)*(?=[\\/]))*[\\/]+[^\s""'<>|:*?\\/]+"
        + @"|(?<![\w.:/\\~-])~?(?:/[^\s""'()<>:\\/]+){2,}")]
    private static partial Regex Paths();
}
