namespace AlteTor.Realtime;

/// <summary>
/// The callbacks a connection delivers its results through, named after the connection outcome they
/// report. Hosting platforms implement this once and hand it to the connector. Implementations must
/// not block — callbacks run on a background loop thread.
/// </summary>
public interface IRealtimeHandlers
{
    /// <summary>
    /// The shared <see cref="RealtimeStatus"/> snapshot, delivered every time it moves.
    /// </summary>
    void OnStatus(RealtimeStatus status);

    /// <summary>
    /// A connection opened; <paramref name="reconnected"/> distinguishes the first from a reconnect.
    /// </summary>
    void OnConnected(bool reconnected);

    /// <summary>
    /// One event the server pushed.
    /// </summary>
    void OnEvent(ServerEvent serverEvent);

    /// <summary>
    /// The service refused the connection (stale-version <c>connect_error</c>).
    /// </summary>
    void OnRefused(RealtimeOutcome.Refused refusal);

    /// <summary>
    /// The connection ended for good; no further callbacks will arrive.
    /// </summary>
    void OnStopped();
}
