namespace AlteTor.Realtime;

/// <summary>
/// The seam hosting platforms implement. The connection calls
/// <see cref="GetAccessTokenAsync"/> once per connection attempt, so a reconnect re-reads the freshly
/// minted Worker access token.
/// </summary>
public interface IRealtimeAccessTokens
{
    /// <summary>
    /// The caller's current Worker access token.
    /// </summary>
    /// <param name="forceRefresh">
    /// <see langword="false"/> for an ordinary per-attempt read; <see langword="true"/> to demand a fresh
    /// token after the connector rejected one the seam returned as current.
    /// </param>
    Task<string> GetAccessTokenAsync(bool forceRefresh, CancellationToken cancellationToken);
}
