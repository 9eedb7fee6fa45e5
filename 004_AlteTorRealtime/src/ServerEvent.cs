using AlteTor.Contracts.Realtime;

namespace AlteTor.Realtime;

/// <summary>Transport-level events received from the realtime server.</summary>
public abstract record ServerEvent
{
    /// <summary>Client update deadline has been scheduled by the server.</summary>
    public sealed record ClientUpdateScheduled(ClientUpdateScheduledPayload Payload) : ServerEvent;

    /// <summary>Client update has been enforced by the server.</summary>
    public sealed record ClientUpdateEnforced(ClientUpdateEnforcedPayload Payload) : ServerEvent;

    /// <summary>Client update has been cancelled by the server.</summary>
    public sealed record ClientUpdateCancelled(ClientUpdateCancelledPayload Payload) : ServerEvent;

    /// <summary>Generic server announcement.</summary>
    public sealed record Announcement(AnnouncementPayload Payload) : ServerEvent;

    /// <summary>Universe-clock update.</summary>
    public sealed record UniverseClock(UniverseClockPayload Payload) : ServerEvent;

    /// <summary>Feedback was updated.</summary>
    public sealed record FeedbackUpdated(FeedbackUpdatedPayload Payload) : ServerEvent;

    /// <summary>Premium state changed.</summary>
    public sealed record PremiumChanged(PremiumChangedPayload Payload) : ServerEvent;

    /// <summary>GameData version changed.</summary>
    public sealed record GameDataVersion(GameDataVersionPayload Payload) : ServerEvent;

    /// <summary>Delta notice.</summary>
    public sealed record Delta(DeltaEnvelope Payload) : ServerEvent;

    /// <summary>A stream subscription succeeded.</summary>
    public sealed record StreamsSubscribed(StreamsSubscribedPayload Payload) : ServerEvent;

    /// <summary>A stream must be re-fetched.</summary>
    public sealed record StreamsSnapshotRequired(StreamsSnapshotRequiredPayload Payload) : ServerEvent;

    /// <summary>Unrecognized event name.</summary>
    public sealed record Unknown(string Name) : ServerEvent;

    /// <summary>A known event whose payload could not be decoded.</summary>
    public sealed record Unreadable(string Name, string Reason) : ServerEvent;

    /// <summary>
    /// Only the nested records can reach this private constructor, so no type outside ServerEvent
    /// can derive from it and the cases above are the full set. A switch over these types then
    /// covers every event, with Unknown and Unreadable as the fallback cases. Adding an event means
    /// adding a nested record here and handling it in each such switch.
    /// </summary>
    private ServerEvent() { }
}
