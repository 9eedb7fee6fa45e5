namespace AlteTor.Realtime;

/// <summary>
/// Drives one Socket.IO client session against the Worker realtime endpoint until the session
/// ends.
/// </summary>
public interface ISocketIoClient
{
    /// <summary>
    /// The token is fixed for this session; a fresh token needs another call.
    /// </summary>
    Task RunAsync(
        Uri apiOrigin,
        string accessToken,
        string clientVersion,
        Action<RealtimeOutcome> onOutcome,
        CancellationToken cancellationToken);
}
