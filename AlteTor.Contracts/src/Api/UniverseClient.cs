/*
 * Reads the public universe clock from /v1/universe/clock through one Wire and defines its answer:
 * the universe time, the server's time, whether the universe is paused and why, and any
 * maintenance window.
 */
using System.Text.Json.Serialization;

namespace AlteTor.Contracts.Api;

/// <summary>The public universe clock, <c>/v1/universe/clock</c>.</summary>
public sealed class UniverseClient(HttpClient http)
{
    private readonly Wire _wire = new(http);

    public bool ReadResponseAsString { get => _wire.AsString; set => _wire.AsString = value; }

    public Task<UniverseClockDto> GetUniverseClockAsync(CancellationToken cancel) =>
        _wire.SendAsync<UniverseClockDto>(HttpMethod.Get, "/v1/universe/clock", null, cancel);
}

/// <summary>Why the universe stands still; the realtime clock frame carries it too.</summary>
[JsonConverter(typeof(TolerantEnumConverter<UniversePauseReason>))]
public enum UniversePauseReason { Maintenance, Outage }

public sealed class UniverseClockDto
{
    public long Ut { get; set; }
    public DateTimeOffset ServerTime { get; set; }
    public bool Paused { get; set; }
    /// <summary>
    /// Null only when the reason is absent or null; an unknown reason name reads through
    /// TolerantEnumConverter as -1, a non-null value that no member names.
    /// </summary>
    public UniversePauseReason? Reason { get; set; }
    public MaintenanceWindowDto? Maintenance { get; set; }
}

public sealed class MaintenanceWindowDto
{
    public string Id { get; set; } = "";
    public DateTimeOffset StartsAt { get; set; }
    public DateTimeOffset ExpectedEndAt { get; set; }
    public DateTimeOffset? StartedAt { get; set; }
    public LocalizedTextDto Message { get; set; } = new();
}
