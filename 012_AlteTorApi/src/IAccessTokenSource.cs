namespace AlteTor.Api;

/// <summary>Hands out an access token that is still valid, refreshing it when asked to or when needed.</summary>
public interface IAccessTokenSource
{
    /// <summary>
    /// Pass true for forceRefresh to get a new token even when the one held still looks valid. Null when
    /// there is no session to ask for one.
    /// </summary>
    Task<string?> GetValidAccessTokenAsync(bool forceRefresh, CancellationToken cancellationToken);
}
