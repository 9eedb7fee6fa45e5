using static AlteTor.Session.Instance.InstanceRequest;

namespace AlteTor.Session.Instance;

/// <summary>One request as an instance receives it: "focus" brings the running client forward, and "open &lt;address&gt;" goes somewhere.</summary>
public abstract record InstanceRequest
{
    /// <summary>The line "focus" puts one in: bring the running client forward.</summary>
    private const string FocusLine = "focus";

    /// <summary>"open" plus a space: the line form of going somewhere, followed by an address.</summary>
    private const string OpenPrefix = "open ";

    /// <summary>
    /// A private constructor keeps Focus and Open the only kinds of request.
    /// </summary>
    private InstanceRequest()
    {
    }

    /// <summary>Writes the request as the single line it travels as on the wire, unterminated; <see cref="Parse"/> reads it back.</summary>
    public abstract string ToLine();

    /// <summary>The request as it is sent: its line, ended by the newline the listener reads up to.</summary>
    public string Encode() => ToLine() + "\n";

    /// <summary>Reads a request back out of a line — the inverse of <see cref="ToLine"/> — or null when the line is neither "focus" nor "open " followed by a non-empty address without spaces or control characters.</summary>
    public static InstanceRequest? Parse(string line)
    {
        ArgumentNullException.ThrowIfNull(line);

        // Exact match only: "focus " with a trailing space gives null.
        if (line == FocusLine)
        {
            return new Focus();
        }

        // Ordinal and case-sensitive: "OPEN x" is not a request.
        if (!line.StartsWith(OpenPrefix, StringComparison.Ordinal))
        {
            return null;
        }

        string address = line[OpenPrefix.Length..];

        // The range '\0' to ' ' takes in every character below the space plus the space itself, so
        // "open a b" and a bare "open " both give null.
        return address.Length > 0 && !address.AsSpan().ContainsAnyInRange('\0', ' ')
            ? new Open(address)
            : null;
    }

    /// <summary>Bring the running client forward.</summary>
    public sealed record Focus : InstanceRequest
    {
        public override string ToLine() => FocusLine;
    }

    /// <summary>"Go to …": one request for the client to go somewhere.</summary>
    /// <param name="Address">What to go to, as given on the line.</param>
    public sealed record Open(string Address) : InstanceRequest
    {
        public override string ToLine() => OpenPrefix + Address;
    }
}
