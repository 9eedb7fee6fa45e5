namespace AlteTor.Localization;

/// <summary>
/// Where an instant is shown: the time zone to convert it into, and
/// optionally the hour cycle to render it with.
/// </summary>
/// <param name="TimeZone">
/// The IANA zone to present the instant in. The instant itself carries
/// its own offset; this is the zone the person reads.
/// </param>
/// <param name="HourCycle">
/// The cycle the time is rendered with, when the locale's own is not
/// what the person wants. <c>null</c> keeps the locale's.
/// </param>
public sealed record DateDisplay(TimeZoneInfo TimeZone, HourCycle? HourCycle = null)
{
    /// <summary>The instant itself, in UTC. The default a client uses before it has one.</summary>
    public static DateDisplay Utc { get; } = new(TimeZoneInfo.Utc);
}
