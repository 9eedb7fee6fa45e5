using AlteTor.Core;

namespace AlteTor.Api.Clock;

/// <summary>One reading of the universe clock, with the pause reason as its wire name.</summary>
public sealed record UniverseClockReading(
    long Ut,
    DateTimeOffset ServerTime,
    bool Paused,
    string? Reason,
    MaintenanceWindow? Maintenance);
