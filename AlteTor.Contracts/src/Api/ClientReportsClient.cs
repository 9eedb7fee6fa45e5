/*
 * Posts one crash or performance report to /v1/client-reports through a private Wire and defines
 * its body. Each enum of the body carries TolerantEnumConverter by attribute and each property a
 * fixed JSON name, so the wire form stays the same whatever options the Wire uses.
 */
using System.Text.Json.Serialization;

namespace AlteTor.Contracts.Api;

/// <summary>Crash and performance reports, <c>/v1/client-reports</c>; it takes no sign-in.</summary>
public sealed class ClientReportsClient(HttpClient http)
{
    private readonly Wire _wire = new(http);

    public Task SubmitClientReportAsync(ClientReportRequestDto body, CancellationToken cancel) =>
        _wire.SendAsync(HttpMethod.Post, "/v1/client-reports", body, cancel);
}

/// <summary>Field0 is a crash, Field1 a performance report.</summary>
[JsonConverter(typeof(TolerantEnumConverter<ClientReportRequestDtoKind>))]
public enum ClientReportRequestDtoKind { [JsonStringEnumMemberName("crash")] Field0, [JsonStringEnumMemberName("performance")] Field1 }

[JsonConverter(typeof(TolerantEnumConverter<ClientReportRequestDtoChannel>))]
public enum ClientReportRequestDtoChannel { Development, Beta, Production }

[JsonConverter(typeof(TolerantEnumConverter<ClientReportRequestDtoTarget>))]
public enum ClientReportRequestDtoTarget { Windows, Linux, Darwin }

/// <summary>
/// Written as x86_64 from the attribute and aarch64 from snake_case; a value no member names, such
/// as the -1 that an unknown name reads as, throws JsonException when written.
/// </summary>
[JsonConverter(typeof(TolerantEnumConverter<ClientReportRequestDtoArch>))]
public enum ClientReportRequestDtoArch { [JsonStringEnumMemberName("x86_64")] X86_64, Aarch64 }

/// <summary>Its names ride attributes, so the body measures the same under any serializer options.</summary>
public sealed class ClientReportRequestDto
{
    [JsonPropertyName("kind")] public ClientReportRequestDtoKind Kind { get; set; }
    [JsonPropertyName("installId")] public Guid InstallId { get; set; }
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    [JsonPropertyName("channel")] public ClientReportRequestDtoChannel Channel { get; set; }
    [JsonPropertyName("target")] public ClientReportRequestDtoTarget Target { get; set; }
    [JsonPropertyName("arch")] public ClientReportRequestDtoArch Arch { get; set; }
    [JsonPropertyName("occurredAt")] public DateTimeOffset OccurredAt { get; set; }
    [JsonPropertyName("stack")] public string? Stack { get; set; }
    /// <summary>
    /// Stack and Metrics are both nullable; which one a report fills is left to the caller, since
    /// nothing here ties either to Kind.
    /// </summary>
    [JsonPropertyName("metrics")] public IDictionary<string, double>? Metrics { get; set; }
}
