using System.Diagnostics.CodeAnalysis;

namespace AlteTor.Workspace;

/// <summary>
/// The address of a panel inside the app: a slash path - the type and its arguments -
/// with optional name=value options after one question mark, "explorer/docs",
/// "explorer/docs?select=report.docx". Canonical forms stay URI-safe (ADR-0036): '.',
/// '_', '~' and '-' plus letters and digits.
/// </summary>
public sealed class PanelAddress : System.IEquatable<PanelAddress>
{
    private PanelAddress(string type, IReadOnlyList<string> args, IReadOnlyList<KeyValuePair<string, string>> options)
    {
        Type = type;
        Args = args;
        Options = options;
    }

    public string Type { get; }
    public IReadOnlyList<string> Args { get; }
    public IReadOnlyList<KeyValuePair<string, string>> Options { get; }

    /// <summary>
    /// Build an address, options sorted by name; throws on a malformed type, argument or
    /// option, or an option name given twice.
    /// </summary>
    public static PanelAddress Create(
        string type,
        IEnumerable<string>? args = null,
        IEnumerable<KeyValuePair<string, string>>? options = null)
    {
        if (!IsType(type))
        {
            throw new ArgumentException($"'{type}' is not a panel type.", nameof(type));
        }

        // Null arguments mean no arguments.
        var paths = (args ?? []).ToList();
        if (paths.Exists(arg => !IsToken(arg)))
        {
            throw new ArgumentException("Arguments are non-empty and use letters, digits and . _ ~ -.", nameof(args));
        }

        // Options are sorted by ordinal name, so "b=1&a=2" and "a=2&b=1" give the same canonical
        // text and compare equal.
        var settings = (options ?? []).OrderBy(option => option.Key, StringComparer.Ordinal).ToList();
        if (settings.Exists(option => !IsToken(option.Key) || !IsToken(option.Value)))
        {
            throw new ArgumentException("Options are name=value with letters, digits and . _ ~ -.", nameof(options));
        }

        // The comparison is ordinal, so names differing only in case are distinct options.
        if (settings.Select(option => option.Key).Distinct(StringComparer.Ordinal).Count()
            != settings.Count)
        {
            throw new ArgumentException("An option appears twice.", nameof(options));
        }

        return new PanelAddress(type, paths, settings);
    }

    /// <summary>
    /// True and the address for well-formed text of at most 512 characters like
    /// "explorer/docs?select=report.docx"; false for everything else, including empty
    /// segments and options without a name.
    /// </summary>
    public static bool TryParse(string text, [NotNullWhen(true)] out PanelAddress? address)
    {
        address = null;
        // The length cap is checked before any splitting.
        if (string.IsNullOrEmpty(text) || text.Length > 512)
        {
            return false;
        }

        // Only the first '?' splits the path from the options. A later '?' stays in option text
        // and fails the token check.
        var question = text.IndexOf('?', StringComparison.Ordinal);
        var path = question < 0 ? text : text[..question];
        // Empty segments, such as "explorer//docs" or a leading '/', become empty strings, which
        // Create rejects.
        var segments = path.Split('/');
        var options = new List<KeyValuePair<string, string>>();
        if (question >= 0)
        {
            foreach (var pair in text[(question + 1)..].Split('&'))
            {
                var equals = pair.IndexOf('=', StringComparison.Ordinal);
                // -1 rejects a pair without '=', for example from a trailing '&' or a bare '?',
                // and 0 rejects an empty name. An empty value passes here but fails the token
                // check.
                if (equals <= 0)
                {
                    return false;
                }

                options.Add(new KeyValuePair<string, string>(pair[..equals], pair[(equals + 1)..]));
            }
        }

        // Create does all validation. Its ArgumentException becomes false.
        try
        {
            address = Create(segments[0], segments.Skip(1), options);
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    public override string ToString()
    {
        // None of the allowed characters is '/', '?', '&' or '=', so this text parses back to an
        // equal address.
        var text = new System.Text.StringBuilder(Type);
        foreach (var arg in Args)
        {
            text.Append('/').Append(arg);
        }

        for (var i = 0; i < Options.Count; i++)
        {
            text.Append(i == 0 ? '?' : '&').Append(Options[i].Key).Append('=').Append(Options[i].Value);
        }

        return text.ToString();
    }

    /// <summary>
    /// Equality rebuilds both canonical strings on every call.
    /// </summary>
    public bool Equals(PanelAddress? other) =>
        other is not null && ToString() == other.ToString();

    public override bool Equals(object? obj) => Equals(obj as PanelAddress);

    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(ToString());

    /// <summary>
    /// A panel type: a lowercase ASCII letter, then lowercase letters, digits, '-' and '.'.
    /// </summary>
    private static bool IsType(string type) =>
        !string.IsNullOrEmpty(type) && char.IsAsciiLetterLower(type[0])
                                    && type.All(c => char.IsAsciiLetterLower(c)
                                                     || char.IsAsciiDigit(c) || c is '-' or '.');

    private static bool IsToken(string token) =>
        !string.IsNullOrEmpty(token) && token.All(c => char.IsAsciiLetterOrDigit(c)
                                                       || c is '-' or '.' or '_' or '~');
}
