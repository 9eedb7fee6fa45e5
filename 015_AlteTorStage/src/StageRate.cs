namespace AlteTor.Stage;

/// <summary>
/// How often a surface renders; each level below Full renders fewer frames.
/// </summary>
public enum StageRate
{
    /// <summary>Full rate.</summary>
    Full,

    /// <summary>Half rate.</summary>
    Slow,

    /// <summary>Quarter rate.</summary>
    Quiet,

    /// <summary>Eighth rate, for a surface that is mostly covered.</summary>
    MostlyCovered,

    /// <summary>Idle: no optional animation.</summary>
    Idle,

    /// <summary>Off.</summary>
    Stopped,
}
