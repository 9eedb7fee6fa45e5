namespace AlteTor.Game.Dev.Probes;

/// <summary>
/// A probe either passes, fails, or only reports a measurement.
/// A measured finding can also fall outside what was expected, or be left to a judgement made elsewhere.
/// </summary>
public enum ProbeOutcome
{
    Pass,
    Fail,
    Measured,

    /// <summary>Measured, and the finding falls outside what the probe expected.</summary>
    Outside,

    /// <summary>Measured here; the criterion counts only on the reference machine.</summary>
    External,

    /// <summary>Measured here; the criterion is judged by hand from the numbers.</summary>
    Manual
}
