namespace AlteTor.Realtime;

public enum RealtimeStatus
{
    /// <summary>
    /// Disconnected is zero, so it is the default value.
    /// </summary>
    Disconnected,
    Connecting,
    Connected,

    /// <summary>
    /// The connection was lost or refused and waits out its backoff before the next attempt.
    /// </summary>
    Reconnecting
}
