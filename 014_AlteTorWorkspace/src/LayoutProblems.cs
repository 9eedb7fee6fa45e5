namespace AlteTor.Workspace;

/// <summary>Why a share code gives no layout; <see cref="None"/> when it does.</summary>
public enum ShareProblem
{
    None,
    NotALayout,
    TooNew,
    TooLarge,
    Damaged,
}

/// <summary>Whether a name can be given to a saved layout.</summary>
public enum LayoutNameProblem
{
    Usable,
    Empty,
    TooLong,
    Taken,
}
