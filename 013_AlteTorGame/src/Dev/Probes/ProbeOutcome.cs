namespace AlteTor.Game.Dev.Probes;

/// <summary>
/// A probe either passes, fails, or only reports a measurement.
/// </summary>
public enum ProbeOutcome
{
    Pass,
    Fail,
    Measured
}
