namespace AlteTor.App;

/// <summary>
/// What the bootstrapper said about this launch, for the shell to tell the player once: the
/// version an update just landed on with its notes, and the rendering driver that failed and was
/// replaced.
/// </summary>
/// <param name="UpdatedTo">The version this launch was updated to; null when it was not updated.</param>
/// <param name="Notes">The release notes of that version, when the install kept them.</param>
/// <param name="FailedDriver">The driver that did not start the game, so another one did.</param>
public sealed record LaunchNews(string? UpdatedTo, string? Notes, string? FailedDriver)
{
    /// <summary>Nothing to tell.</summary>
    public static LaunchNews None { get; } = new(null, null, null);
}
