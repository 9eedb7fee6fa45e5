using AlteTor.Core;

namespace AlteTor.Session;

/// <summary>
/// No access token could be had for a request, while the session itself survives: the refresh
/// failed for a reason that did not end it, such as a lost connection.
/// </summary>
public sealed class SessionUnavailableException(AppError? failure)
    : Exception($"The session could not be refreshed ({failure?.Code ?? "UNKNOWN"}).");
