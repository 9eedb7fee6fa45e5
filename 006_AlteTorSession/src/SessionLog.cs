/*
 * Formats session failures as one-line log text.
 */
using AlteTor.Api;

namespace AlteTor.Session;

/// <summary>Log text for session failures.</summary>
internal static class SessionLog
{
	public const string Category = "session";

	/// <summary>
	/// API errors render as their code with details in parentheses; any other exception as its type
	/// name and message.
	/// </summary>
	public static string Describe(Exception error) =>
		error is ApiRequestException { Error: var apiError }
			? $"{apiError.Code} ({apiError.Details})"
			: $"{error.GetType().Name}: {error.Message}";
}
