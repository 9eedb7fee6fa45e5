namespace AlteTor.Stage.Art;

/// <summary>The kinds of art asset.</summary>
public enum ArtKind
{
    /// <summary>
    /// Module is 0, so an unset ArtKind reads as Module.
    /// </summary>
    Module,
    Hull,
}
