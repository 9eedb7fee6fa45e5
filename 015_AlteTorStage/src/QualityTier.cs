namespace AlteTor.Stage;

/// <summary>The graphics quality tiers.</summary>
public enum QualityTier
{
    /// <summary>
    /// Tiers rise in declaration order, so Low &lt; Medium &lt; High compares as expected.
    /// </summary>
    Low,
    Medium,
    High,
}
