namespace AlteTor.Stage;

/// <summary>
/// The graphics quality tiers: the levels Low, Medium and High the player chooses, and the
/// tiers a window's hardware plan hands the stage (Standard, Lite, Software, Off).
/// </summary>
public enum QualityTier
{
    /// <summary>
    /// Tiers rise in declaration order, so Low &lt; Medium &lt; High compares as expected.
    /// </summary>
    Low,
    Medium,
    High,

    /// <summary>Dedicated hardware: the stage's standard budget, as Medium.</summary>
    Standard,

    /// <summary>Integrated hardware: the light budget, as Low.</summary>
    Lite,

    /// <summary>A software renderer: as Low.</summary>
    Software,

    /// <summary>No stage rendering; budgeted as Low should it be asked.</summary>
    Off,
}
