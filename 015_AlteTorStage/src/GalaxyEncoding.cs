namespace AlteTor.Stage;

/// <summary>
/// How a feature is drawn at a galaxy view.
/// </summary>
public enum GalaxyEncoding
{
    /// <summary>A sector's stars drawn as point sprites.</summary>
    StarField,

    /// <summary>The sectors drawn as a cloud.</summary>
    SectorCloud,

    /// <summary>Sectors drawn from their baked impostor sheets.</summary>
    Impostor,

    /// <summary>The jump-link edges between systems.</summary>
    JumpLink,

    /// <summary>A player gate's vertical stalk.</summary>
    Stalk,

    /// <summary>A system's core halo.</summary>
    CoreHalo,
}
