namespace AlteTor.Core;

/// <summary>
/// One scheduled outage: what it is called, when it starts, when it is expected to end, and
/// when it stopped being only scheduled. A scheduled window has no <see cref="StartedAt"/>;
/// one whose downtime has begun has it.
/// </summary>
public sealed record MaintenanceWindow(
    string Id,
    DateTimeOffset StartsAt,
    DateTimeOffset ExpectedEndAt,
    DateTimeOffset? StartedAt,
    string MessageEn,
    string MessagePtBr)
{
    /// <summary>Whether the downtime has begun, rather than only being scheduled.</summary>
    public bool Started => StartedAt is not null;

    /// <summary>The message shown in the games, in the locale the player plays in; a blank one falls back to the other language.</summary>
    public string MessageIn(string locale)
    {
        ArgumentNullException.ThrowIfNull(locale);
        // Any locale beginning with "pt", in any case, reads Portuguese ("pt", "pt-BR", "pt-PT");
        // every other locale reads English.
        var portuguese = locale.StartsWith("pt", StringComparison.OrdinalIgnoreCase);
        var preferred = portuguese ? MessagePtBr : MessageEn;
        var other = portuguese ? MessageEn : MessagePtBr;
        // When both messages are blank, the blank other one is returned.
        return string.IsNullOrWhiteSpace(preferred) ? other : preferred;
    }
}
