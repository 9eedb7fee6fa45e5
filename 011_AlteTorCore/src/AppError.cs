namespace AlteTor.Core;

/// <summary>
/// A refusal or failure as the client shows it: the server's stable code (or the client's own, such
/// as <c>UNKNOWN</c> and <c>NETWORK_ERROR</c>), the HTTP status when there was one, and details for
/// the log.
/// </summary>
/// <param name="Code">The stable code that texts and decisions key off.</param>
/// <param name="HttpStatus">The answer's status, or null when no answer came.</param>
/// <param name="Details">Free text for the log; never shown as it is.</param>
public sealed record AppError(string Code, int? HttpStatus = null, string? Details = null);
