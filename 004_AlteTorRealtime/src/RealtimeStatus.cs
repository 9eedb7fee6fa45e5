namespace AlteTor.Realtime;

public enum RealtimeStatus
{
    /// <summary>
    /// Disconnected is zero, so it is the default value.
    /// </summary>
    Disconnected,
    Connecting,
    Connected
}
