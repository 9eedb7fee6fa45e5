using System.Text.Json;

namespace AlteTor.Api.Auth;

/// <summary>
/// Sizes the silence before a rotation from the token the account was handed: the
/// lifetime is read off the signed <c>iat</c>/<c>exp</c> the server itself stamped,
/// so the client and the server cannot disagree about it. Nothing here reads the
/// signature — the claim decides placement only, and a forged one only moves an
/// attempt the server still refuses.
/// </summary>
public static class AccessTokenLifetime
{
    /// <summary>
    /// The issue lifespan, or <c>expiresAt - now</c> when the claims are missing,
    /// malformed, or zero-length.
    /// </summary>
    public static TimeSpan Of(string token, DateTimeOffset expiresAt, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(token);
        var (issued, expires) = Claims(token);
        // Both claims are needed and exp must exceed iat: with iat 1000 and exp 1900 the result is
        // 900 s. Equal or reversed claims fall back to expiresAt - now, which is negative once
        // expiresAt has passed.
        return issued is { } start && expires is { } end && end > start
            ? TimeSpan.FromSeconds(end - start)
            : expiresAt - now;
    }

    private static (double? Issued, double? Expires) Claims(string token)
    {
        var segments = token.Split('.');
        // A token with no payload segment, or an empty one, goes straight to the fallback.
        if (segments.Length < 2 || segments[1].Length == 0)
        {
            return (null, null);
        }

        try
        {
            // base64url: the '-'/'_' alphabet and trimmed padding of a JWT payload
            var encoded = segments[1].Replace('-', '+').Replace('_', '/');
            // Restores the trimmed padding. A length of 10 gets (4 - 2) % 4 = 2 '=' characters; a
            // length of 12 gets none.
            encoded = encoded.PadRight(encoded.Length + (4 - encoded.Length % 4) % 4, '=');
            using var document = JsonDocument.Parse(Convert.FromBase64String(encoded));
            var root = document.RootElement;
            return root.ValueKind == JsonValueKind.Object
                ? (Number(root, "iat"), Number(root, "exp"))
                : (null, null);
        }
        catch (Exception error) when (error is FormatException or JsonException)
        {
            // Only bad base64 or a non-JSON payload fall back here; any other exception
            // propagates.
            return (null, null);
        }
    }

    /// <summary>
    /// Only JSON numbers count, so a quoted "1700" is ignored. GetDouble keeps fractional seconds.
    /// </summary>
    private static double? Number(JsonElement claims, string name) =>
        claims.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number
            ? value.GetDouble()
            : null;
}
