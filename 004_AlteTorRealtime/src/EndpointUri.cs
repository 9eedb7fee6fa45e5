namespace AlteTor.Realtime;

/// <summary>
/// Where the realtime socket lives, worked out from the API's origin: the same host and port, the
/// WebSocket scheme that matches the origin's (<c>ws</c> for <c>http</c>, <c>wss</c> for
/// <c>https</c>), and the Engine.IO path with the protocol version and transport in its query.
/// </summary>
public static class EndpointUri
{
    /// <summary>The Engine.IO path, under whatever path the origin already carries.</summary>
    private const string Path = "socket.io/";

    /// <summary>Engine.IO v4, straight onto a WebSocket with no polling first.</summary>
    private const string Query = "EIO=4&transport=websocket";

    /// <summary>
    /// The WebSocket address the upgrade is sent to; for <c>https://api.example</c> it is
    /// <c>wss://api.example/socket.io/?EIO=4&amp;transport=websocket</c>.
    /// </summary>
    public static Uri Handshake(Uri apiOrigin)
    {
        ArgumentNullException.ThrowIfNull(apiOrigin);
        var scheme = apiOrigin.Scheme switch
        {
            "https" => "wss",
            "http" => "ws",
            _ => throw new ArgumentException($"The API origin must be http or https, not {apiOrigin.Scheme}.", nameof(apiOrigin)),
        };
        // An origin path like /api keeps its place: /api/socket.io/.
        var basePath = apiOrigin.AbsolutePath.EndsWith('/') ? apiOrigin.AbsolutePath : apiOrigin.AbsolutePath + "/";
        return new UriBuilder(apiOrigin) { Scheme = scheme, Path = basePath + Path, Query = Query, Fragment = "" }.Uri;
    }
}
