namespace AlteTor.Contracts.Api;

/// <summary>
/// An answer the client could not take as a success: its HTTP status and the text the server sent,
/// kept whole so a caller can read the refusal's own fields from it.
/// </summary>
public sealed class ApiException(string message, int statusCode, string? response, Exception? innerException)
    : Exception(message, innerException)
{
    /// <summary>The HTTP status of the answer.</summary>
    public int StatusCode { get; } = statusCode;

    /// <summary>The answer's body as text, or null when none was read.</summary>
    public string? Response { get; } = response;
}
