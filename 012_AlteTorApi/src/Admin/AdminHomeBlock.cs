namespace AlteTor.Api.Admin;

/// <summary>Which of the home page's three summary blocks a per-block failure belongs to.</summary>
public enum AdminHomeBlock
{
    /// <summary>
    /// The three blocks share one call, so a failure names its block instead of failing the screen.
    /// </summary>
    Alerts,
    Queues,
    Numbers,
}
