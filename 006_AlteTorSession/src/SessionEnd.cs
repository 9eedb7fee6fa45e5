namespace AlteTor.Session;

/// <summary>
/// Why a session has ended, raised by <see cref="ClientSession"/> so the windows can route the
/// same way regardless of which refusal arrived.
/// </summary>
/// <param name="Email">The email of the account whose session ended, so the sign-in page can
/// offer it again.</param>
public sealed record SessionEnd(SessionEndReason Reason, string? Email);
