namespace AlteTor.Realtime;

/// <summary>
/// Handle to a live realtime connection run on a background loop.
/// </summary>
public interface IRealtimeConnection
{
    /// <summary>
    /// Ends the connection and its reconnect loop.
    /// </summary>
    void Close();

    /// <summary>
    /// Force the next connect attempt immediately, cutting short the reconnect backoff sleep when
    /// the loop is parked.
    /// </summary>
    void ReconnectNow();

    /// <summary>
    /// UTC time the reconnect loop will next attempt a connection, or <see langword="null"/> when
    /// not currently backing off.
    /// </summary>
    DateTimeOffset? NextAttemptAt { get; }

    /// <summary>
    /// Reset the backoff counter and force the next attempt immediately. Unlike
    /// <see cref="ReconnectNow"/>, this also zeroes the consecutive-failure count so the next attempt
    /// starts from scratch — use it for a manual "retry now" affordance.
    /// </summary>
    void RetryNow();
}
