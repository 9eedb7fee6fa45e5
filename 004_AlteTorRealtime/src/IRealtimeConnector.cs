namespace AlteTor.Realtime;

/// <summary>
/// Opens the realtime connection: WebSocket upgrade, Socket.IO connect refused on a
/// stale version, ping/pong to keep the link alive, and reconnect on drop.
/// </summary>
public interface IRealtimeConnector
{
    /// <summary>
    /// Starts connecting and returns immediately. Callbacks run on a background loop thread.
    /// </summary>
    /// <param name="options">Destination, version, and the hosting platform's callbacks.</param>
    IRealtimeConnection Connect(RealtimeConnectOptions options);
}
