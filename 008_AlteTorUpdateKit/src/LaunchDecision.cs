namespace AlteTor.UpdateKit;

/// <summary>What a launch should do about the driver that just failed.</summary>
/// <remarks>
/// The decision names the driver each attempt runs under, so a launcher can say which one it is
/// running after a quiet fallback.
/// </remarks>
public abstract record LaunchDecision
{
    /// <summary>
    /// The private constructor means only the nested records can derive, so Start, Rollback and
    /// Repair are the only possible decisions.
    /// </summary>
    private LaunchDecision()
    {
    }

    /// <summary>Runs the current version, leading with a driver.</summary>
    /// <param name="FallbackFrom">The driver this launch is the next one after, if it is an automatic fallback.</param>
    public sealed record Start(
        RenderingDriver Driver,
        RenderingDriver? FallbackFrom) : LaunchDecision;

    /// <summary>Runs the version that was current before, under a driver already proven on it.</summary>
    /// <param name="FailedVersion">The version that failed, kept only so the launcher can say why.</param>
    public sealed record Rollback(
        string FailedVersion,
        string Version,
        RenderingDriver Driver) : LaunchDecision;

    /// <summary>Stops relaunching the same version without a successful launch in between.</summary>
    /// <param name="Previous">The version rolling back would have used, or <see langword="null"/> if there is none.</param>
    public sealed record Repair(string? Previous) : LaunchDecision;
}
