namespace AlteTor.Stage;

/// <summary>The decorative surfaces a body can carry.</summary>
public enum DecorativeSurface
{
    /// <summary>
    /// Star is 0, the value an unset DecorativeSurface holds.
    /// </summary>
    Star,
    GasBands,
    Clouds,
}
