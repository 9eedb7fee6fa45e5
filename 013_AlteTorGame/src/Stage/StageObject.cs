namespace AlteTor.Game.Stage;

/// <summary>
/// One of the things the stage can show: the system's star, one of its bodies, a star of
/// the galaxy view, or the galaxy core.
///
/// A body's <see cref="Index"/> is its index in the system's body list.
/// </summary>
public readonly record struct StageObject(int Index, long GalaxyStar = -1)
{
    /// <summary>The system's star.</summary>
    public static StageObject Star => new(-1);

    /// <summary>This galaxy star, as the galaxy view sees it.</summary>
    public static StageObject InGalaxy(long star) => new(-1, star);

    /// <summary>The galaxy core.</summary>
    public static StageObject Core => new(CoreIndex);
    /// <summary>
    /// -2 keeps the core apart from the star and galaxy stars (-1) and from bodies (0 and up).
    /// </summary>
    private const int CoreIndex = -2;

    /// <summary>
    /// Galaxy stars also use Index -1, so the system star is told apart only by having no galaxy
    /// star.
    /// </summary>
    public bool IsStar => Index == -1 && GalaxyStar < 0;
    public bool IsBody => Index >= 0;

    public bool IsGalaxyStar => GalaxyStar >= 0;
    public bool IsCore => Index == CoreIndex;
}
