namespace AlteTor.Api.Reports;


/// <summary>What a client sends to the report service, before it is mapped to the wire request. A stack longer than
/// the request allows is trimmed before sending rather than refused.</summary>
public sealed record ClientReport(
    ClientReportKind Kind,
    Guid InstallId,
    string Version,
    string Channel,
    string Target,
    string Arch,
    DateTimeOffset OccurredAt,
    string? Stack,
    IReadOnlyDictionary<string, double>? Metrics);
