using AlteTor.Api.Reports;
using AlteTor.Core;
using AlteTor.Core.Logging;
using AlteTor.UpdateKit;

namespace AlteTor.App.Diagnostics;

/// <summary>
/// One crash, as read back after the run that had it.
/// </summary>
/// <param name="Version">The build that crashed.</param>
/// <param name="StartedAt">When the crashed run started.</param>
/// <param name="OccurredAt">When the crash happened.</param>
/// <param name="Stack">The crash stack, if any.</param>
/// <param name="LogLines">The log lines taken when the crash was read.</param>
public sealed record CrashRecord(
    string Version,
    DateTimeOffset StartedAt,
    DateTimeOffset OccurredAt,
    string? Stack,
    IReadOnlyList<string> LogLines)
{
    /// <summary>
    /// The most log lines one crash keeps.
    /// </summary>
    public const int MaxLogLines = 500;

    /// <summary>
    /// Whether the crash has been reported.
    /// </summary>
    public bool Reported { get; init; }
}

/// <summary>
/// What crash recovery works with: where to look, which build ran, and how to report.
/// </summary>
public sealed record CrashRecoveryOptions(
    string DataFolder,
    string LogFolder,
    string? EngineLog,
    string Version,
    BuildChannel Channel,
    UpdatePlatform? Platform,
    DateTimeOffset StartedAt,
    IClientReportGateway Gateway,
    Func<bool> SendAllowed,
    TimeProvider Time,
    ClientLog Log,
    Func<Guid> NewId);
