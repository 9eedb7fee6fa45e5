using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using AlteTor.Contracts.Realtime;

namespace AlteTor.Realtime;

/// <summary>
/// Reads the typed body of a server event from its name and JSON payload. Every property that cannot hold null is
/// required, so an absent property or a misspelled one is a <see cref="JsonException"/> and not a default.
/// </summary>
public static class ServerEvents
{
    // One instance, as System.Text.Json recommends.
    private static readonly JsonSerializerOptions Options = new() { RespectNullableAnnotations = true, TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { RequireNonNullable } } };

    /// <summary>
    /// Reads the event the server named; a name this build does not know is <see cref="ServerEvent.Unknown"/>, and a
    /// payload that does not fit its event is <see cref="ServerEvent.Unreadable"/>.
    /// </summary>
    public static ServerEvent Read(string name, JsonElement payload)
    {
        // A null name is a caller error, never an Unknown event.
        ArgumentNullException.ThrowIfNull(name);
        try
        {
            // Only a JsonException becomes Unreadable; any other exception reaches the caller. The
            // match is ordinal and case-sensitive, so "Delta" is Unknown.
            return name switch
            {
                "client.update.scheduled" => new ServerEvent.ClientUpdateScheduled(Payload<ClientUpdateScheduledPayload>(payload)),
                "client.update.enforced" => new ServerEvent.ClientUpdateEnforced(Payload<ClientUpdateEnforcedPayload>(payload)),
                "client.update.cancelled" => new ServerEvent.ClientUpdateCancelled(Payload<ClientUpdateCancelledPayload>(payload)),
                "announcement" => new ServerEvent.Announcement(Payload<AnnouncementPayload>(payload)),
                "universe.clock" => new ServerEvent.UniverseClock(Payload<UniverseClockPayload>(payload)),
                "feedback.updated" => new ServerEvent.FeedbackUpdated(Payload<FeedbackUpdatedPayload>(payload)),
                "premium.changed" => new ServerEvent.PremiumChanged(Payload<PremiumChangedPayload>(payload)),
                "gamedata.version" => new ServerEvent.GameDataVersion(Payload<GameDataVersionPayload>(payload)),
                "delta" => new ServerEvent.Delta(Payload<DeltaEnvelope>(payload)),
                "streams.subscribed" => new ServerEvent.StreamsSubscribed(Payload<StreamsSubscribedPayload>(payload)),
                "streams.snapshotRequired" => new ServerEvent.StreamsSnapshotRequired(Payload<StreamsSnapshotRequiredPayload>(payload)),
                _ => new ServerEvent.Unknown(name),
            };
        }
        catch (JsonException error) { return new ServerEvent.Unreadable(name, error.Message); }
    }

    /// <summary>
    /// The kind is checked first, so an array, a string or a JSON null is reported by its kind and
    /// never reaches the serializer.
    /// </summary>
    private static T Payload<T>(JsonElement payload) where T : class => payload.ValueKind == JsonValueKind.Object
        ? JsonSerializer.Deserialize<T>(payload, Options) ?? throw new JsonException("the payload is null")
        : throw new JsonException($"the payload is {payload.ValueKind}, not an object");

    // RespectNullableAnnotations rejects an explicit null for a property that cannot hold one; making those
    // properties required rejects an absent one too.
    private static void RequireNonNullable(JsonTypeInfo type)
    {
        // Only object contracts have properties to require; collections and primitives pass
        // through unchanged. Extension data is left optional because it only gathers unmatched
        // properties.
        if (type.Kind is not JsonTypeInfoKind.Object) return;
        foreach (var property in type.Properties)
            if (!property.IsExtensionData && !property.IsSetNullable) property.IsRequired = true;
    }
}
