namespace AlteTor.App.Harness;

/// <summary>
/// How equal a rendering has to be to its version on record for them to pass.
/// </summary>
public sealed record GoldenTolerance(int ChannelLevels, double MaxOffShare)
{
    /// <summary>The tolerance a case uses when none is given [§A8].</summary>
    public static GoldenTolerance Default { get; } = new(2, 0.001);
}
