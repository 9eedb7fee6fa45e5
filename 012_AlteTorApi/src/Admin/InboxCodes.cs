using System.Text;

namespace AlteTor.Api.Admin;

/// <summary>The wire codes per status.</summary>
public static class InboxCodes
{
    /// <summary>
    /// The table is built once over every enum member. Of throws KeyNotFoundException only for a
    /// value cast from an undefined number.
    /// </summary>
    private static readonly IReadOnlyDictionary<InternalStatus, string> Codes =
        Enum.GetValues<InternalStatus>().ToDictionary(status => status, Snake);

    /// <summary>The wire code of <paramref name="status"/>.</summary>
    public static string Of(InternalStatus status) => Codes[status];

    /// <summary>The status of wire code <paramref name="code"/>, else none.</summary>
    public static InternalStatus? StatusOf(string code) =>
        Codes.FirstOrDefault(pair => pair.Value == code) is { Value: not null } match ? match.Key : null;

    /// <summary>Whether <paramref name="status"/> is a resolved one.</summary>
    public static bool Resolved(InternalStatus status) => status is
        InternalStatus.Fixed or InternalStatus.WontFix or InternalStatus.Duplicate or InternalStatus.CannotReproduce;

    private static string Snake(InternalStatus status)
    {
        var builder = new StringBuilder();
        foreach (var ch in status.ToString())
        {
            // Each capital after the first starts a new word. NeedsInfo becomes needs_info, and
            // back-to-back capitals split letter by letter.
            if (char.IsUpper(ch) && builder.Length > 0)
            {
                builder.Append('_');
            }
            builder.Append(char.ToLowerInvariant(ch));
        }
        return builder.ToString();
    }
}
