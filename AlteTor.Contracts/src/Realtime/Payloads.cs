/*
 * Plain data classes that the realtime events' JSON bodies are read into, one per event named in
 * each summary, together with the enums and nested texts they hold. Every property is init-only,
 * so a payload is filled only while it is created. Strings and nested texts start empty and each
 * enum falls back to its first member, so a field missing from a frame gives those values rather
 * than null. Only the properties typed nullable can come out null. Each enum names
 * TolerantEnumConverter on itself rather than relying on the options.
 */
using System.Text.Json.Serialization;
using AlteTor.Contracts.Api;

namespace AlteTor.Contracts.Realtime;

// The bodies of the realtime events. They are read with no naming policy, so their JSON names and
// enum spellings ride attributes.

/// <summary><c>client.update.scheduled</c>: a release the server will enforce at a time.</summary>
public sealed class ClientUpdateScheduledPayload
{
    [JsonPropertyName("version")] public string Version { get; init; } = "";
    /// <summary>
    /// A missing enforceAt or serverTime keeps default(DateTimeOffset), the year 1 at offset zero,
    /// not null.
    /// </summary>
    [JsonPropertyName("enforceAt")] public DateTimeOffset EnforceAt { get; init; }
    [JsonPropertyName("serverTime")] public DateTimeOffset ServerTime { get; init; }
}

/// <summary><c>client.update.enforced</c></summary>
public sealed class ClientUpdateEnforcedPayload
{
    [JsonPropertyName("version")] public string Version { get; init; } = "";
    [JsonPropertyName("serverTime")] public DateTimeOffset ServerTime { get; init; }
}

/// <summary><c>client.update.cancelled</c></summary>
public sealed class ClientUpdateCancelledPayload
{
    [JsonPropertyName("version")] public string Version { get; init; } = "";
    [JsonPropertyName("serverTime")] public DateTimeOffset ServerTime { get; init; }
}

[JsonConverter(typeof(TolerantEnumConverter<AnnouncementPayloadStatus>))]
public enum AnnouncementPayloadStatus { Live, Withdrawn }

[JsonConverter(typeof(TolerantEnumConverter<AnnouncementPayloadForm>))]
public enum AnnouncementPayloadForm { Banner, Notice, Text }

/// <summary>A text in both languages.</summary>
public sealed class LocalizedText
{
    [JsonPropertyName("en")] public string En { get; init; } = "";
    [JsonPropertyName("ptBR")] public string PtBR { get; init; } = "";
}

/// <summary><c>announcement</c>: one going live or being withdrawn.</summary>
public sealed class AnnouncementPayload
{
    [JsonPropertyName("id")] public string Id { get; init; } = "";
    /// <summary>
    /// A frame without status reads as Live, the enum's zero member, so a withdrawal is told apart
    /// only when the field is present.
    /// </summary>
    [JsonPropertyName("status")] public AnnouncementPayloadStatus Status { get; init; }
    [JsonPropertyName("form")] public AnnouncementPayloadForm Form { get; init; }
    [JsonPropertyName("text")] public LocalizedText Text { get; init; } = new();
    [JsonPropertyName("startsAt")] public DateTimeOffset StartsAt { get; init; }
    /// <summary>
    /// EndsAt is nullable, so an absent end stays null, while a missing StartsAt falls back to
    /// DateTimeOffset's default.
    /// </summary>
    [JsonPropertyName("endsAt")] public DateTimeOffset? EndsAt { get; init; }
    [JsonPropertyName("serverTime")] public DateTimeOffset ServerTime { get; init; }
}

/// <summary><c>universe.clock</c></summary>
public sealed class UniverseClockPayload
{
    [JsonPropertyName("ut")] public long Ut { get; init; }
    [JsonPropertyName("serverTime")] public DateTimeOffset ServerTime { get; init; }
    /// <summary>
    /// Paused defaults to false, and Reason and Maintenance stay null when the frame leaves them
    /// out.
    /// </summary>
    [JsonPropertyName("paused")] public bool Paused { get; init; }
    [JsonPropertyName("reason")] public UniversePauseReason? Reason { get; init; }
    [JsonPropertyName("maintenance")] public MaintenancePayload? Maintenance { get; init; }
}

/// <summary>The maintenance window a clock frame announces.</summary>
public sealed class MaintenancePayload
{
    [JsonPropertyName("id")] public string Id { get; init; } = "";
    [JsonPropertyName("startsAt")] public DateTimeOffset StartsAt { get; init; }
    [JsonPropertyName("expectedEndAt")] public DateTimeOffset ExpectedEndAt { get; init; }
    /// <summary>
    /// Only StartedAt is nullable here, so it alone can be told apart as missing; StartsAt and
    /// ExpectedEndAt always hold some instant.
    /// </summary>
    [JsonPropertyName("startedAt")] public DateTimeOffset? StartedAt { get; init; }
    [JsonPropertyName("message")] public LocalizedText Message { get; init; } = new();
}

/// <summary>A player's feedback as the player sees it: received, in analysis, resolved.</summary>
[JsonConverter(typeof(TolerantEnumConverter<FeedbackStatus>))]
public enum FeedbackStatus
{
    /// <summary>
    /// The C# names differ from the wire spellings in the attributes: New is written received, Read
    /// in_analysis, Closed resolved. A missing status reads as New.
    /// </summary>
    [JsonStringEnumMemberName("received")] New,
    [JsonStringEnumMemberName("in_analysis")] Read,
    [JsonStringEnumMemberName("resolved")] Closed,
}

/// <summary><c>feedback.updated</c></summary>
public sealed class FeedbackUpdatedPayload
{
    [JsonPropertyName("id")] public string Id { get; init; } = "";
    [JsonPropertyName("status")] public FeedbackStatus Status { get; init; }
    [JsonPropertyName("updatedAt")] public DateTimeOffset UpdatedAt { get; init; }
}

[JsonConverter(typeof(TolerantEnumConverter<PremiumPlan>))]
public enum PremiumPlan { Free, Premium }

/// <summary><c>premium.changed</c></summary>
public sealed class PremiumChangedPayload
{
    /// <summary>
    /// This frame carries no serverTime, unlike the update, announcement, clock and game-data
    /// frames. A missing plan reads as Free.
    /// </summary>
    [JsonPropertyName("plan")] public PremiumPlan Plan { get; init; }
    [JsonPropertyName("endsAt")] public DateTimeOffset? EndsAt { get; init; }
}

[JsonConverter(typeof(TolerantEnumConverter<GameDataVersionPayloadSource>))]
public enum GameDataVersionPayloadSource { Seed, Published }

/// <summary><c>gamedata.version</c>: the catalog the branch is on now.</summary>
public sealed class GameDataVersionPayload
{
    [JsonPropertyName("hash")] public string Hash { get; init; } = "";
    [JsonPropertyName("source")] public GameDataVersionPayloadSource Source { get; init; }
    /// <summary>
    /// ActivatedUt is nullable, unlike the clock frame's Ut, so a missing activation stays null
    /// rather than zero.
    /// </summary>
    [JsonPropertyName("activatedUt")] public long? ActivatedUt { get; init; }
    [JsonPropertyName("serverTime")] public DateTimeOffset ServerTime { get; init; }
}

/// <summary><c>delta</c>; read and not yet used.</summary>
public sealed class DeltaEnvelope;

/// <summary><c>streams.subscribed</c>; read and not yet used.</summary>
public sealed class StreamsSubscribedPayload;

/// <summary><c>streams.snapshotRequired</c>; read and not yet used.</summary>
public sealed class StreamsSnapshotRequiredPayload;
