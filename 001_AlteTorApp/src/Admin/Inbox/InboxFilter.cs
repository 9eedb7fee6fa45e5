/*
 * Turns the staff inbox filter into a stable query string. Pairs yields one key/value pair per
 * active criterion, in a fixed key order, and skips empty or default ones. Query escapes and joins
 * those pairs, and Count reuses them for the badge. Lists are deduplicated and sorted, so the same
 * selection always gives the same string.
 */
using System.Globalization;
using System.Linq;
using AlteTor.Api.Admin;
using AlteTor.Api.Feedback;
using AlteTor.App.Feedback;

namespace AlteTor.App.Admin.Inbox;

/// <summary>
/// Expressa o filtro da fila numa query string.
/// O texto digitado pelo staff perde os espaços das bordas.
/// </summary>
public sealed record InboxFilter
{
    public IReadOnlyList<FeedbackKind> Kinds { get; init; } = Array.Empty<FeedbackKind>();
    public IReadOnlyList<InternalStatus> Statuses { get; init; } = Array.Empty<InternalStatus>();
    public string GameVersion { get; init; } = "";
    public string Os { get; init; } = "";
    public string GpuVendor { get; init; } = "";
    /// <summary>Dia civil. Vazio quando não há filtro.</summary>
    public DateOnly? From { get; init; }
    public DateOnly? To { get; init; }
    public ImageFilter Images { get; init; }
    public bool UnreadOnly { get; init; }
    public string Tag { get; init; } = "";
    public AssigneeFilter Assignee { get; init; }
    public Guid? Account { get; init; }

    /// <summary>
    /// Every criterion is at its default here, so Count is 0 and Query returns an empty string.
    /// </summary>
    public static InboxFilter None { get; } = new();

    /// <summary>Linhas pra badge dos filtros ativos.</summary>
    public int Count => Pairs().Count();

    public string Query()
    {
        var query = new System.Text.StringBuilder();
        foreach (var (key, value) in Pairs())
        {
            // Puts the separator only between pairs, so there is never a leading '&'.
            query.Append(query.Length == 0 ? "" : "&");
            query.Append(key).Append('=')
                .Append(Uri.EscapeDataString(value));
        }
        // vírgula fica literal pra URL ficar legível
        return query.Replace("%2C", ",").ToString();
    }

    IEnumerable<(string Key, string Value)> Pairs()
    {
        if (Kinds.Count > 0)
            yield return ("type",
                string.Join(',', Kinds.Distinct().Order().Select(FactCodes.Of<FeedbackKind>)));
        if (Statuses.Count > 0)
            yield return ("status",
                string.Join(',', Statuses.Distinct().Order().Select(InboxCodes.Of)));
        foreach (var (key, value) in new[]
        {
            ("gameVersion", GameVersion),
            ("os", Os),
            ("gpuVendor", GpuVendor),
        })
        {
            // A value of only spaces counts as no filter. Otherwise the trimmed text is sent.
            if (value.Trim() is { Length: > 0 } text)
                yield return (key, text);
        }
        if (From is { } from)
            yield return ("from", Day(from));
        // To is inclusive in the filter but sent as an exclusive end. For example, the last day of
        // a month goes out as the first day of the next month.
        if (To is { } to)
            // fim exclusivo: o dia seguinte
            yield return ("to", Day(to.AddDays(1)));
        // Any means no image criterion, so no pair is sent.
        if (Images != ImageFilter.Any)
            yield return ("images", Images == ImageFilter.With
                ? "with" : "without");
        if (UnreadOnly)
            yield return ("unreadComments", "true");
        if (Tag.Trim() is { Length: > 0 } tag)
            yield return ("tag", tag);
        if (Assignee.Code is { } assignee)
            yield return ("assignee", assignee);
        if (Account is { } account)
            yield return ("account", account.ToString());
    }

    /// <summary>
    /// The invariant culture keeps the date digits and separators fixed whatever the UI locale.
    /// </summary>
    static string Day(DateOnly day) => day.ToString("yyyy-MM-dd",
        CultureInfo.InvariantCulture);
}
