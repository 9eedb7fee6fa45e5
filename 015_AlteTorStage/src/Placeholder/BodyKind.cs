namespace AlteTor.Stage.Placeholder;

/// <summary>The kinds of body a placeholder can stand for.</summary>
public enum BodyKind
{
    /// <summary>
    /// Rocky is 0, the value an unset BodyKind holds.
    /// </summary>
    Rocky,
    Terran,
    Desert,
    Ice,
    GasGiant,
    IceGiant,
}
