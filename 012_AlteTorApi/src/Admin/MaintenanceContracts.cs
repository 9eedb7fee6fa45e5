using System.Text.Json.Serialization;

namespace AlteTor.Api.Admin;

/// <summary>
/// Universe-wide maintenance window. Wire shape mirrors
/// <c>AlteTor.Core.Maintenance.MaintenanceWindow</c> but adds the
/// bilingual <see cref="Bilingual"/> projection so clients don't have to
/// branch on locale.
/// </summary>
public sealed record MaintenanceWindowInfo(
    Guid                               Id,
    MaintenanceWindowState             State,
    Bilingual                          Message,
    DateTimeOffset                     StartsAt,
    DateTimeOffset                     ExpectedEndAt,
    DateTimeOffset?                    StartedAt,
    DateTimeOffset?                    EndedAt,
    DateTimeOffset?                    CancelledAt);

public sealed record UniversePauseInfo(
    string                              Reason,
    DateTimeOffset                      PausedSince,
    DateTimeOffset                      ResumedAt);

public sealed record MaintenanceOverview(
    MaintenanceClock                          Clock,
    IReadOnlyList<MaintenanceWindowInfo>      Windows,
    IReadOnlyList<UniversePauseInfo>          Pauses);

/// <summary>
/// Carries the expected length in whole minutes, unlike the ExpectedEndAt timestamp reported in
/// MaintenanceWindowInfo.
/// </summary>
public sealed record MaintenanceSchedule(
    Bilingual      Message,
    DateTimeOffset StartsAt,
    int            ExpectedMinutes);

/// <summary>
/// A record's generated ToString would print every property, including TwoFactorCode, so the
/// override below replaces it and also leaves CaseRef out; a null Reason prints as 0 chars.
/// </summary>
public sealed record AdminReason(
    string Reason,
    string CaseRef,
    string TwoFactorCode)
{
    /// <summary>Redacted so the reason text and the two-factor code never reach access logs.</summary>
    public override string ToString() => $"AdminReason {{ Reason = {Reason?.Length ?? 0} chars }}";
}

public sealed record Bilingual(string En, string PtBr);
